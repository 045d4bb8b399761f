/*
 * Same scheme as the other serial ESC/POS printer class: fixed byte sequences over the base port,
 * code page 866 text and a three-byte status poll. Clearing, dispensing and retracting are empty
 * here, and status decoding tests fewer bits.
 */
using System.IO.Ports;

namespace EvleLia.Printers
{
    class CPrinterCitizenPPU700 : CPrinterCOMESCPOS
    {
        static System.Text.Encoding m_encoding = System.Text.Encoding.GetEncoding(866);
        public CPrinterCitizenPPU700(string sPortName, int nBaudRate)
            :base(sPortName, nBaudRate, Parity.None, true) {
        }
        /// <summary>
        /// A 15-byte sequence sent in one write after the port opens; it contains the 3-byte prefix
        /// that Command_PrintString resends before each text.
        /// </summary>
        protected override void Command_Init() {
            byte[] sCmd = new byte[15] { 0x1b, 0x40, 0x1d, 0x61, 0x00,
                0x1b, 0x74, 0x07, 0x1b, 0x52, 0x00, 
                0x1d, 0x52, 0x31, 0x09};
            m_pPort.Send(sCmd);
        }
        protected override void Command_ClearDispenser() {
        }
        /// <summary>
        /// Text is sent with no line end added; a QR code is printed after it only when qrcode is
        /// non-null and non-empty.
        /// </summary>
        protected override void Command_PrintString(string text, string qrcode) {
            byte[] sCmd = new byte[3] { 0x1b, 0x74, 0x07 };
            m_pPort.Send(sCmd);
            byte[] sData = m_encoding.GetBytes(text);
            m_pPort.Send(sData);
            if (qrcode != null && qrcode != string.Empty) {
                Command_PrintQRCode(qrcode);
            }
        }
        protected override void Command_Cut() {
            byte[] sCmd = new byte[4] { 0x1d, 0x56, 0x42, 0x00 };
            m_pPort.Send(sCmd);
        }
        protected override void Command_Dispense() {
        }
        protected override void Command_Retracting() { }
        /// <summary>
        /// Reads three status bytes with 20 ms waits. If any byte does not arrive, the state stays
        /// PRINTER_STATE_UNDEFINED.
        /// </summary>
        protected override void Command_GetState(out EnumPrinterState lpnState) {
            byte[] chState = new byte[3];
            int nReceived = 0;
            lpnState = EnumPrinterState.PRINTER_STATE_UNDEFINED;
            byte[] st1 = new byte[3] { 0x10, 0x04, 0x02 };
            if (m_pPort.Send(st1)) {
                System.Threading.Thread.Sleep(20);
                if (m_pPort.Receive(chState, 0, 1)) nReceived++;
            }
            // The query buffer is reused, and only its third byte changes, to 0x03 and then 0x04,
            // for the second and third replies.
            st1[2] = 0x03;
            if (m_pPort.Send(st1)) {
                System.Threading.Thread.Sleep(20);
                if (m_pPort.Receive(chState, 1, 1)) nReceived++;
            }
            st1[2] = 0x04;
            if (m_pPort.Send(st1)) {
                System.Threading.Thread.Sleep(20);
                if (m_pPort.Receive(chState, 2, 1)) nReceived++;
            }
            if (nReceived < 3) {
                return;
            }
            // Only chState[1] and chState[2] are decoded and the first match wins: chState[1] =
            // 0x48 yields cutter error even though 0x40 is also set. A nonzero chState[2] & 0x60
            // means no paper, and the first reply is read but never tested.
            if ((chState[1] & 0x08) != 0) {
                lpnState = EnumPrinterState.PRINTER_STATE_CUTTER_ERROR;
            } else if ((chState[1] & 0x40) != 0) {
                lpnState = EnumPrinterState.PRINTER_STATE_HEAD_TEMPERATURE_ERROR;
            } else if ((chState[2] & 0x60) != 0) {
                lpnState = EnumPrinterState.PRINTER_STATE_NO_PAPER;
            } else {
                lpnState = EnumPrinterState.PRINTER_STATE_OK;
            }
        }
    }
}
