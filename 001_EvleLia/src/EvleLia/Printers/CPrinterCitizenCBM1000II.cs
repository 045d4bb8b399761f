/*
 * Drives one serial ESC/POS printer model by writing fixed byte sequences to the port inherited
 * from the base class. Text is converted with a code page 866 encoding before sending, and QR
 * codes go through the base class's image printing. Status comes from three one-byte queries whose
 * replies are combined into one EnumPrinterState. Dispensing and retracting are empty.
 */
using System.IO.Ports;

namespace EvleLia.Printers
{
    class CPrinterCitizenCBM1000II : CPrinterCOMESCPOS
    {
        /// <summary>
        /// Static, so all instances of this class share one encoding object.
        /// </summary>
        static System.Text.Encoding m_encoding = System.Text.Encoding.GetEncoding(866);
        public CPrinterCitizenCBM1000II(string sPortName, int nBaudRate)
            :base(sPortName, nBaudRate, Parity.None, true) {
        }
        /// <summary>
        /// Sent as a single write right after the port opens; its third to fifth bytes match the
        /// prefix that Command_PrintString resends.
        /// </summary>
        protected override void Command_Init() {
            byte[] sCmd = new byte[8] { 0x1b, 0x40, 0x1b, 0x74, 0x07, 0x1b, 0x52, 0x00 };
            m_pPort.Send(sCmd);
        }
        protected override void Command_ClearDispenser() {
            byte[] sCmd = new byte[3] { 0x1b, 0x64, 0x05 };
            m_pPort.Send(sCmd);
        }
        /// <summary>
        /// Resends the 3-byte prefix before each text, then sends the encoded bytes with no line
        /// end added; a QR code follows only for a non-null, non-empty qrcode.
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
        /// Queries three status bytes one at a time, waiting 20 ms for each reply. If any byte does
        /// not arrive, the state stays PRINTER_STATE_UNDEFINED.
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
            // The query buffer is reused, and only its third byte changes, from 0x02 to 0x03 and
            // then 0x04.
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
            // Checks run in fixed priority and only the first match is reported: chState[1] = 0x28
            // has both 0x08 and 0x20 set and yields cutter error, not power supply error.
            if ((chState[1]&0x08) != 0) {
                lpnState = EnumPrinterState.PRINTER_STATE_CUTTER_ERROR;
            } else if ((chState[1]&0x20) != 0) {
                lpnState = EnumPrinterState.PRINTER_STATE_POWER_SUPPLY_ERROR;
            } else if ((chState[1]&0x40) != 0) {
                lpnState = EnumPrinterState.PRINTER_STATE_HEAD_TEMPERATURE_ERROR;
            }
            else if ((chState[0]&0x04) != 0) {
                lpnState = EnumPrinterState.PRINTER_STATE_COVER_OPENED;
            } else if ((chState[2] & 0x60) != 0) {
                lpnState = EnumPrinterState.PRINTER_STATE_NO_PAPER;
            } else {
                lpnState = EnumPrinterState.PRINTER_STATE_OK;
            }
        }
    }
}
