/*
 * Drives a card terminal through a native library: the constructor opens a native instance, and
 * each operation sends a space-separated command prefixed with the KKM register id through
 * AuthRequest, then reads the comma-separated result and the receipt from that same instance. Sale
 * and Credit pick KKM from the payment type, while Reversal and CanReverse restore it from a URN
 * that Request builds as the transaction number, a comma and KKM. KKM persists between calls, so
 * IsConnected, Incass and the report commands reuse whatever the last operation set.
 * FreeUnmanagedResources releases the instance once and zeroes the handle so a repeated call does
 * nothing.
 */
using System;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace EvleLia.POS
{

public class CPOSGCS :CPOS
{
	public const string DEVICE_ID = "gcs";
	public const char URN_DELIMITER = ',';

	const char DATA_DELIMITER = ',';

	#region native
	
	internal static class NativeMethods
	{
		[DllImport ("emvgatessl.dll")]
		internal static extern int egGetVersion ();
		[DllImport ("emvgatessl.dll")]
		internal static extern int egInitInstance (string pszCfgFileName);
		[DllImport ("emvgatessl.dll")]
		internal static extern bool egReleaseInstance (int nIdInst);
		[DllImport ("emvgatessl.dll")]
		internal static extern IntPtr egAuthRequest (int nIdInst, int nProtId, string pRequest);
		[DllImport ("emvgatessl.dll")]
		internal static extern IntPtr egGetAuthReceipt (int nIdInst);
		[DllImport ("emvgatessl.dll")]
		internal static extern IntPtr egGetAuthResult (int nIdInst);
	}

	#endregion
	
	int m_nIdInst;
	
	/// <summary>
	/// Register id placed at the front of every command; public and changed by Sale, Credit,
	/// Reversal and CanReverse.
	/// </summary>
	public byte KKM;

	public CPOSGCS (string sCfgFileName)
	{		
		// Every later native call passes this handle to reach the same session.
		m_nIdInst = NativeMethods.egInitInstance(sCfgFileName);
		
		KKM = 1;	// Общий индификатор для выбора типа кассы через гоостудию
	}

	protected override void FreeUnmanagedResources ()
	{
		if(m_nIdInst!=0)
		{
			NativeMethods.egReleaseInstance (m_nIdInst);
			m_nIdInst=0;
		}
	}
	
	protected static ushort ParseResultCode (string message)
	{
		// Takes the text before the first space, so "959 text" gives 959; a non-numeric prefix
		// throws FormatException.
		return ushort.Parse (message.Split(new char[]{' '}, 2)[0]);
	}
	
	protected static bool IsSuccessfullResultCode (string message)
	{
		try {
			ushort kod=ParseResultCode (message);
			// Only codes 0, 3, 20 and 959 count as success; a non-numeric prefix yields false
			// instead of throwing.
			return kod==0 || kod==3 || kod==20 || kod==959;
		} catch (FormatException) {
		}
		
		return false;
	}

	static byte PosPaymentTypeToKkmId (byte pos_payment_type)
	{
		// Payment type 1 maps to register 3, type 2 to register 2, and any other value to register
		// 1.
		switch (pos_payment_type) 
		{
			case 1:
			return 3;

			case 2:
			return 2;

			default:
			return 1;
		}
	}

	void PrepareUrn (ref string urn)
	{
		// "12345,3" sets KKM to 3 and leaves urn as "12345"; a URN without a comma makes atData[1]
		// throw.
		string[] atData=urn.Split(new char[]{URN_DELIMITER}, 2);
		
		KKM=byte.Parse(atData[1]);
		urn=atData[0];
	}

	public void Request (string sRequest, BaseResult baseResult)
	{
		// With KKM 3, "1 10050 17" is sent as "3 1 10050 17".
		sRequest = KKM.ToString()+" "+sRequest;
		baseResult.message = AuthRequest (sRequest);
		baseResult.result = IsSuccessfullResultCode (baseResult.message);
		// Fields are read by position, so an AuthResult needs at least 23 comma-separated fields.
		string[] answer = GetAuthResult().Split(DATA_DELIMITER);
		baseResult.tid = answer[0];
		
		PrintResult printResult = baseResult as PrintResult;
		if(printResult!=null)
		{
			printResult.receipt.Add (GetAuthReceipt());
		}
		
		AuthResult authResult = baseResult as AuthResult;
		if(authResult!=null)
		{
			authResult.merchantid = answer[1];
			authResult.pan = answer[4];
		
			// A date field "250324" becomes "24-03-25", and time "143005" becomes "1430:05" then
			// "14:30:05" because the later insert goes to the left of the earlier one.
			if(answer[21].Length>=6 && answer[22].Length>=6)
				authResult.datetime = answer[21].Substring(4, 2)+"-"+answer[21].Substring(2, 2)+"-"+answer[21].Substring(0, 2)+" "+answer[22].Insert (4, ":").Insert (2, ":");
		
			// Appending KKM lets PrepareUrn later restore the same register for a reversal.
			authResult.urn = answer[11]+URN_DELIMITER+KKM.ToString();
			authResult.authcode = answer[16];
			authResult.rrn = answer[17];
				
			// The amount comes back in kopecks, so "10050" becomes 100.5; if parsing fails, 0
			// overwrites the sum the caller set.
			ulong summ=0;
			ulong.TryParse (answer[6], out summ);
			double dSumm=(double)(summ)/100.0;
		
			authResult.summ = dSumm;
		}
	}	
	
	protected override string GetAcquirer ()
	{
		return "gcs";
	}

	public override AuthResult Sale (byte pos_payment_type, double summ, uint check)
	{
		AuthResult authResult=new AuthResult (GetAcquirer());
		
		authResult.opertype = "Sale";
		authResult.summ = summ;
		
		KKM = PosPaymentTypeToKkmId(pos_payment_type);
		
		Request ("1 "+CPOS.RubToKop(summ)+" "+check, authResult);
		
		RaiseAuthEvent (authResult);

		return authResult;
	}

	public override AuthResult Credit (byte pos_payment_type, double summ, uint check, string rrn)
	{
		AuthResult authResult=new AuthResult (GetAcquirer());
		
		authResult.opertype = "Credit";
		authResult.summ = summ;
		
		KKM = PosPaymentTypeToKkmId(pos_payment_type);
		
		Request ("3 "+CPOS.RubToKop(summ)+" "+check, authResult);
		
		RaiseAuthEvent (authResult);

		return authResult;		
	}
	
	public override AuthResult Reversal (string pos_terminal_id, string urn, double summ)
	{
		AuthResult authResult=new AuthResult (GetAcquirer());
		
		authResult.opertype = "Reversal";
		authResult.summ = summ;
		
		PrepareUrn (ref urn);
		
		Request ("2 "+CPOS.RubToKop(summ)+" "+urn, authResult);
		
		RaiseAuthEvent (authResult);

		return authResult;		
	}
	
	/// <summary>
	/// Behaves exactly like Reversal.
	/// </summary>
	public override AuthResult ReversalLast (string pos_terminal_id, string urn, double summ)
	{
		return Reversal (pos_terminal_id, urn, summ);
	}

	public override ConnectedResult IsConnected ()
	{
		ConnectedResult connectedResult=new ConnectedResult(GetAcquirer());
		
		Request ("24", connectedResult);
		
		return connectedResult;
	}

	public override PrintResult Incass (double summ, uint check, bool silent)
	{
		PrintResult printResult=new PrintResult (GetAcquirer());
		
		Request ("4 "+CPOS.RubToKop(summ)+" "+check, printResult);
		// Second command reuses the current KKM; its reply is discarded and it runs even when the
		// first command failed.
		AuthRequest (KKM+" 5");	        //  Печать чека интрассировки
		
		return printResult;
	}
	
	public override PrintResult GetReportShort ()
	{
		PrintResult printResult=new PrintResult (GetAcquirer());
		
		Request ("33", printResult);
		
		return printResult;
	}
	
	public override PrintResult GetReportFull ()
	{
		PrintResult printResult=new PrintResult (GetAcquirer());
		
		Request ("34", printResult);
		
		return printResult;
	}
	
	public override PrintResult PrintCheckCopy (uint check)
	{
		PrintResult printResult=new PrintResult (GetAcquirer());
		
		Request ("32  "+check, printResult);
		
		return printResult;
	}
	
	public override CanReverseResult CanReverse (string pos_terminal_id, string urn, double summ)
	{
		CanReverseResult canReverseResult=new CanReverseResult(GetAcquirer());
		
		canReverseResult.canreverse = false;
		canReverseResult.needcard = true;
		
		PrepareUrn (ref urn);
		
		// Requests the full report, the same command as GetReportFull, and searches its receipt
		// for the transaction.
		Request ("34", canReverseResult);
		
		if(canReverseResult.result)
		{
			string receipt=GetAuthReceipt();
			
			// 100.5 becomes "100\.50" so the dot matches literally in the pattern.
			string strSumm=summ.ToString("F2", System.Globalization.CultureInfo.InvariantCulture).Replace(".", "\\.");
			
			// Requires the URN and then the amount, each between spaces, before a dashed
			// separator; Singleline lets the lazy gaps cross line breaks.
			Regex regex=new Regex (string.Format (System.Globalization.CultureInfo.InvariantCulture, " {0} .+? {1} .+?{2}", urn, strSumm, "------------------------"), RegexOptions.Singleline);
			canReverseResult.canreverse = regex.IsMatch (receipt);
		}

		return canReverseResult;
	}

	public static Version GetVersion ()
	{
		int version=NativeMethods.egGetVersion();
		// Two decimal digits per part, so 1020304 becomes 1.2.3.4.
		return new Version (version/1000000%100, version/10000%100, version/100%100, version%100);
	}
	
	string GetAuthReceipt ()
	{
		return Marshal.PtrToStringAnsi (NativeMethods.egGetAuthReceipt(m_nIdInst));
	}
	
	string GetAuthResult ()
	{
		return Marshal.PtrToStringAnsi (NativeMethods.egGetAuthResult(m_nIdInst));
	}
	
	string AuthRequest (string sRequest)
	{
		// Always uses protocol id 15; the reply is read as an ANSI string from the pointer the
		// library returns.
		return Marshal.PtrToStringAnsi (NativeMethods.egAuthRequest(m_nIdInst, 15, sRequest));
	}

}

}
