/*
 * Serial-port base for printers. It owns one CComPort built from the constructor's port name,
 * speed, parity and hardware flag, and subclasses send their byte commands through it. OpenPort
 * opens the port and then runs the subclass Command_Init, so initialization bytes go out only once
 * the port is open. QR codes and the two form documents are drawn into bitmaps here and passed to
 * Command_PrintImage, leaving the byte-level commands to subclasses.
 */
using System.Collections.Specialized;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO.Ports;

namespace EvleLia.Printers
{
    /// <summary>
    /// Base printer class for printers connected via serial port.
    /// </summary>
    public abstract class CPrinterCOM : CPrinter
    {
        /// <summary>
        /// Subclasses write commands and read status replies through this port;
        /// FreeManagedResources disposes it.
        /// </summary>
        protected CComPort m_pPort;
        /// <summary>
        /// Creates printer device object.
        /// </summary>
        /// <param name="sPortName">Port number.</param>
        /// <param name="nBaudRate">Port speed in bits per second.</param>
        protected CPrinterCOM(string sPortName, int nBaudRate, Parity parity, bool hardware)
            : base() {
                m_pPort = new CComPort(sPortName, nBaudRate, parity, hardware);
        }

        // Реализация специфичного пользовательского кода удаления ресурсов
        protected override void FreeManagedResources() {
            m_pPort.Dispose();
        }

        /// <summary>
        /// Sends the init sequence and returns true when the port opens or no port object exists;
        /// returns false without init when Open fails.
        /// </summary>
        public override bool OpenPort() {
            if (null == m_pPort || m_pPort.Open()) {
                Command_Init();
                return true;
            }
            return false;
        }

        public override void ClosePort() {
            if (null != m_pPort) {
                m_pPort.Close();
            }
        }

        /// <summary>
        /// Печать QR кода.
        /// </summary>
        /// <param name="data">Строка, содержащая данные QR кода.</param>
        /// <param name="moduleSize">Размер модуля QR кода.</param>
        /// <param name="ECCLevel">Уровень коррекции QR кода.</param>
        protected override void Command_PrintQRCode(string data, byte moduleSize = 4, QRCoder.QRCodeGenerator.ECCLevel ECCLevel = QRCoder.QRCodeGenerator.ECCLevel.M) {
            // Null or empty data prints nothing and leaves justification unchanged. Otherwise the
            // code is centered and justification is reset to Near afterwards, so text printed
            // after it is not centered.
            if (data != null && data != string.Empty) {
                Command_SetJustification(StringAlignment.Center);
                using Bitmap image = QRCodeImage(data, moduleSize, ECCLevel);
                Command_PrintImage(image, true, false, false);
                Command_SetJustification(StringAlignment.Near);
            }
        }

        protected override void Command_PrintPaymentOrder(NameValueCollection nvc) {
            using Bitmap m_document = new Bitmap(556, 912, PixelFormat.Format24bppRgb);
            using Font m_docFont = new Font(FontFamily.GenericSansSerif, 18, GraphicsUnit.Pixel);
            // The Graphics is disposed before the bitmap is printed, and clearing to white makes
            // unpainted areas print blank.
            using (Graphics renderer = Graphics.FromImage(m_document)) {
                renderer.Clear(Color.White);
                DrawPaymentOrder(renderer, nvc, m_docFont,
                    new RectangleF(0, 0, m_document.Width, m_document.Height));
            }
            Command_PrintImage(m_document, false, false, false);
        }

        protected override void Command_PrintPD4(NameValueCollection nvc) {
            using Bitmap m_document = new Bitmap(556, 1312, PixelFormat.Format24bppRgb);
            using Font m_docFont = new Font(FontFamily.GenericSansSerif, 24, GraphicsUnit.Pixel);
            // Follows the payment-order pattern on a taller 556×1312 canvas with a 24-pixel font;
            // DrawPD4 also receives a stamp image file name and two numeric arguments.
            using (Graphics renderer = Graphics.FromImage(m_document)) {
                renderer.Clear(Color.White);
                DrawPD4(renderer, nvc, m_docFont, "stamp_pnko_bw.png", 240f, 115f,
                    new RectangleF(0, 0, m_document.Width, m_document.Height));
            }
            Command_PrintImage(m_document, false, false, false);
        }

    }
}
