/*
 * Defines the base for card terminals, along with the status-form contract and the settings they
 * are built from. CreateDevice maps an acquirer id to one of three concrete terminals and passes
 * each one only the settings fields it takes. Subclasses implement the card operations and report
 * finished card operations to OnAuth subscribers through RaiseAuthEvent. Dispose and the finalizer
 * both go through Dispose(bool): managed resources are freed only on an explicit Dispose, and
 * unmanaged ones are freed once on either path.
 */
using System;
using System.Collections.Generic;

namespace EvleLia.POS
{
    //====================================================================================
    /// <summary>
    /// Окно состояния операции на POS-терминале
    /// </summary>
    public interface IPosStatusForm
    //====================================================================================
    {
        void Hide();
        void SetErrorText(string text);
        void SetStatusText(string text);
        void StartOperation(string oper, double summ);
        void Updateable(bool upd);
    }

    //====================================================================================
    /// <summary>
    /// Настройки, из которых CPOS.CreateDevice создает терминал выбранного эквайринга
    /// </summary>
    public class CCreatePosSettings
    //====================================================================================
    {
        public bool PosUcsSlipOnKass;
        public string PosUcsConnectType;
        public string PosUcsIPAddress;
        public string PosUcsIPPort;
        public string PosUcsComPort;
        public string PosMtsIngenicoComPort;
        public string PosMtsVerifoneComPort;
        public string PosTcbVerifoneComPort;
        public string PosPsbDir;
        public string PosGcsConfigPath;
        public string PosSberDir;
    }

    //====================================================================================
    /// <summary>
    /// Базовый класс POS-терминала
    /// </summary>
    public abstract class CPOS : IDisposable
    //====================================================================================
    {
        public const string CURRENCY_CODE_RUB = "643";

        public delegate void AuthEventHandler(Object sender, AuthResult authResult);
        /// <summary>
        /// Завершена операция по карте
        /// </summary>
        public event AuthEventHandler OnAuth;

        private bool disposed = false;

        //*************************************************
        // Терминал эквайринга acquirer; null, если такого терминала здесь нет
        public static CPOS CreateDevice(string acquirer, IPosStatusForm form, CCreatePosSettings settings)
        {
            // The case labels are the subclasses' DEVICE_ID constants; an acquirer that matches
            // none of them, null included, falls through to the null return.
            switch (acquirer)
            {
                case CPOSUCS.DEVICE_ID:
                    // Only the UCS and MTS Verifone terminals receive the status form; the GCS
                    // terminal gets just its config path.
                    return new CPOSUCS(settings.PosUcsSlipOnKass, settings.PosUcsConnectType, settings.PosUcsIPAddress,
                        settings.PosUcsIPPort, settings.PosUcsComPort, form);
                case CPOSMTSVerifone.DEVICE_ID:
                    return new CPOSMTSVerifone(settings.PosMtsVerifoneComPort, form);
                case CPOSGCS.DEVICE_ID:
                    return new CPOSGCS(settings.PosGcsConfigPath);
            }
            return null;
        }

        //*************************************************
        // Сумма в рублях - целое число копеек
        public static long RubToKop(double summ)
        {
            // Rounding is done on the kopeck value, and a half kopeck goes away from zero: a
            // product of 150.5 gives 151, and -150.5 gives -151.
            return (long)Math.Round(summ * 100, MidpointRounding.AwayFromZero);
        }

        protected void RaiseAuthEvent(AuthResult authResult)
        {
            // With no subscribers the null-conditional call does nothing; otherwise the handlers
            // run synchronously on the caller's thread.
            OnAuth?.Invoke(this, authResult);
        }

        //*************************************************
        protected abstract string GetAcquirer();

        /// <summary>
        /// Amounts in these operations are rubles as double; RubToKop gives the whole-kopeck value.
        /// </summary>
        public abstract AuthResult Sale(byte pos_payment_type, double summ, UInt32 check);
        public abstract AuthResult Credit(byte pos_payment_type, double summ, UInt32 check, string rrn);
        public abstract AuthResult Reversal(string pos_terminal_id, string urn, double summ);
        public abstract AuthResult ReversalLast(string pos_terminal_id, string urn, double summ);
        public abstract ConnectedResult IsConnected();
        public abstract PrintResult Incass(double summ, UInt32 check, bool silent);
        public abstract PrintResult GetReportShort();
        public abstract PrintResult GetReportFull();
        public abstract PrintResult PrintCheckCopy(UInt32 check);
        public abstract CanReverseResult CanReverse(string pos_terminal_id, string urn, double summ);

        /// <summary>
        /// Чек без адреса; у терминалов, которые его не печатают, чек остается как есть
        /// </summary>
        public virtual List<string> RemoveAddress(List<string> receipt)
        {
            // The same list instance is returned, not a copy.
            return receipt;
        }

        //*************************************************
        // Удаление ресурсов
        public void Dispose()
        {
            Dispose(true);
            // Suppressing finalization stops the finalizer from running Dispose(false) on an
            // object that is already released.
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The disposed flag turns repeated Dispose calls into no-ops.
            if (!disposed)
            {
                // Skipped on the finalizer path, where the managed objects this one refers to may
                // already have been finalized.
                if (disposing)
                    FreeManagedResources();
                FreeUnmanagedResources();
                disposed = true;
            }
        }

        ~CPOS()
        {
            Dispose(false);
        }

        /// <summary>
        /// Both hooks are empty by default; a subclass overrides only the ones it needs.
        /// </summary>
        protected virtual void FreeManagedResources() { }
        protected virtual void FreeUnmanagedResources() { }
    }
}
