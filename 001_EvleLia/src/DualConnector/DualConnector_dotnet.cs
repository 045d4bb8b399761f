using System;

namespace DualConnector {
    /// <summary>
    /// The handler receives the request packet and can replace the caller's response through the
    /// ref parameter.
    /// </summary>
    delegate void OnShowWindowHandler(ISAPacket request, ref ISAPacket response);

    class ISAPacket {
        public int OperationCode;
        public string TerminalID;
        public int Status;
        public string ReceiptData;
        public int CommandMode2;
        public string CurrencyCode;
        public string Amount;
        public string AuthorizationCode;
        public string ResponseCodeHost;
        public string PAN;
        public string TerminalDateTime;
        public string DateTimeHost;
        public string ReferenceNumber;
        public string MerchantID;
        public string TextResponse;
        public string DeviceSerNumber;
    }

    /// <summary>
    /// Adds no members, so it carries exactly the ISAPacket fields.
    /// </summary>
    class SAPacket : ISAPacket {}

    class DCLink : IDisposable {
        public OnShowWindowHandler OnShowWindow = null;

        public void Dispose() {
        }

        /// <summary>
        /// Returns 1 without allocating anything, whatever state the instance is in.
        /// </summary>
        public int InitResources()
        {
            return 1;
        }

        /// <summary>
        /// Ignores all three arguments and returns 1, so the request and response references stay
        /// as passed.
        /// </summary>
        public int Exchange(ref ISAPacket request, ref ISAPacket response, int timeout)
        {
            return 1;
        }

        /// <summary>
        /// Both error fields are set at construction, and nothing in this class changes them.
        /// </summary>
        public int ErrorCode = -1;
        public string ErrorDescription = "Поддержка терминалов Verifone не реализована";
    }
}
