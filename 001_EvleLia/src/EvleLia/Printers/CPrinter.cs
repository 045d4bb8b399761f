using System;
using System.Collections.Specialized;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using QRCoder;

namespace EvleLia.Printers
{
    /// <summary>
    /// Base class of all printers: a check goes through the Command_ steps that each driver
    /// implements for its device.
    /// </summary>
    public abstract class CPrinter : IDisposable
    {
        private bool disposed = false;

        // Модели на COM-порту и их обычные скорости, в порядке поиска
        private static readonly string[] m_searchNames = { "Citizen CBM1000II", "Citizen PPU700" };
        private static readonly int[] m_searchSpeeds = { 9600, 19200 };

        protected CPrinter() {
        }

        //*************************************************
        // Фабрика принтеров: COM-модели по имени, иначе системный принтер
        /// <summary>
        /// A speed that is not a number keeps 9600. The last argument is unused; both callers pass
        /// null.
        /// </summary>
        public static CPrinter CreatePrinter(string sPrinterName, string sPortName, string sPortSpeed,
            string sSystemPrinterName, object reserved) {
            int portSpeed;
            if (!Int32.TryParse(sPortSpeed, out portSpeed)) {
                portSpeed = 9600;
            }
            switch (sPrinterName) {
                case "Citizen CBM1000II":
                    return new CPrinterCitizenCBM1000II(sPortName, portSpeed);
                case "Citizen PPU700":
                    return new CPrinterCitizenPPU700(sPortName, portSpeed);
                default:
                    return new CPrinterSystem(sSystemPrinterName);
            }
        }

        //*************************************************
        // Поиск принтера на COM-портах: первый, кто ответил на запрос состояния
        public static bool SearchPrinter(out string sPrinterName, out string sPortName, out int nPortSpeed,
            out string sSystemPrinterName) {
            sSystemPrinterName = string.Empty;
            foreach (string port in SerialPort.GetPortNames()) {
                foreach (string name in m_searchNames) {
                    foreach (int speed in m_searchSpeeds) {
                        using (CPrinter printer = CreatePrinter(name, port, speed.ToString(), string.Empty, null)) {
                            if (printer.OpenPort()) {
                                EnumPrinterState state = printer.GetState();
                                printer.ClosePort();
                                if (state != EnumPrinterState.PRINTER_STATE_UNDEFINED) {
                                    sPrinterName = name;
                                    sPortName = port;
                                    nPortSpeed = speed;
                                    return true;
                                }
                            }
                        }
                    }
                }
            }
            sPrinterName = null;
            sPortName = null;
            nPortSpeed = 0;
            return false;
        }

        public void Dispose() {
            if (!disposed) {
                FreeManagedResources();
                disposed = true;
            }
        }

        // Реализация специфичного пользовательского кода удаления ресурсов
        protected abstract void FreeManagedResources();

        public abstract bool OpenPort();
        public abstract void ClosePort();

        public EnumPrinterState GetState() {
            EnumPrinterState state;
            Command_GetState(out state);
            return state;
        }

        //*************************************************
        // Печать чеков: каждый чек - от очистки диспенсера до выдачи
        /// <summary>
        /// Prints text (and the QR code under it, if any) in the printer's font number font.
        /// </summary>
        public void PrintCheck(string text, string qrcode, int font) {
            PrintWhole(() => {
                Command_SetFont(font);
                Command_PrintString(text ?? string.Empty, qrcode);
            });
        }

        public void PrintImage(Bitmap image) {
            PrintCentered(image, false);
        }

        /// <summary>
        /// Prints a QR code about size pixels wide; icon is a base64 image drawn in its middle,
        /// iconSizePercent of the code wide, with a light border of iconBorderPercent.
        /// </summary>
        public void PrintQrCode(string data, int size, string icon, int iconSizePercent, int iconBorderPercent) {
            if (String.IsNullOrEmpty(data)) {
                return;
            }
            Bitmap iconImage = String.IsNullOrEmpty(icon) ? null : new Bitmap(new MemoryStream(Convert.FromBase64String(icon)));
            // A code with an icon loses the modules under it, so it takes the highest correction
            QRCodeGenerator.ECCLevel level = iconImage == null ? QRCodeGenerator.ECCLevel.M : QRCodeGenerator.ECCLevel.H;
            Bitmap image;
            using (QRCodeGenerator generator = new QRCodeGenerator())
            using (QRCodeData qrData = generator.CreateQrCode(data, level)) {
                image = QRCodeImage(qrData, Math.Max(1, size / qrData.ModuleMatrix.Count));
            }
            if (iconImage != null) {
                using (Graphics g = Graphics.FromImage(image)) {
                    float width = image.Width * iconSizePercent / 100f;
                    float height = width * iconImage.Height / iconImage.Width;
                    float border = image.Width * iconBorderPercent / 100f;
                    RectangleF rect = new RectangleF((image.Width - width) / 2, (image.Height - height) / 2, width, height);
                    g.FillRectangle(Brushes.White, rect.X - border, rect.Y - border, width + 2 * border, height + 2 * border);
                    g.DrawImage(iconImage, rect);
                }
            }
            PrintCentered(image, true);
        }

        public void PrintPaymentOrder(NameValueCollection nvc) {
            PrintWhole(() => Command_PrintPaymentOrder(nvc));
        }

        public void PrintPD4(NameValueCollection nvc) {
            PrintWhole(() => Command_PrintPD4(nvc));
        }

        private void PrintCentered(Bitmap image, bool threshold) {
            PrintWhole(() => {
                Command_SetJustification(StringAlignment.Center);
                Command_PrintImage(image, threshold, false, false);
                Command_SetJustification(StringAlignment.Near);
            });
        }

        // Чек целиком: очистка диспенсера, втягивание, содержимое, отрезка, выдача
        private void PrintWhole(Action content) {
            Command_ClearDispenser();
            Command_Retracting();
            content();
            Command_Cut();
            Command_Dispense();
        }

        //*************************************************
        // Команды устройства
        protected abstract void Command_Init();
        protected abstract void Command_ClearDispenser();
        protected abstract void Command_Retracting();
        protected abstract void Command_SetFont(int font);
        protected abstract void Command_PrintString(string text, string qrcode);
        protected abstract void Command_Cut();
        protected abstract void Command_Dispense();
        protected abstract void Command_GetState(out EnumPrinterState lpnState);
        protected abstract void Command_SetJustification(StringAlignment alignment);
        /// <summary>
        /// threshold: black where a pixel is darker than half brightness (sharp QR codes); else
        /// dithered. doubleWidth and doubleHeight scale the printed image.
        /// </summary>
        protected abstract void Command_PrintImage(Bitmap image, bool threshold, bool doubleWidth, bool doubleHeight);
        protected abstract void Command_PrintQRCode(string data, byte moduleSize = 4, QRCodeGenerator.ECCLevel ECCLevel = QRCodeGenerator.ECCLevel.M);
        protected abstract void Command_PrintPaymentOrder(NameValueCollection nvc);
        protected abstract void Command_PrintPD4(NameValueCollection nvc);

        //*************************************************
        // Изображение QR кода: moduleSize пикселей на модуль, с полями
        protected static Bitmap QRCodeImage(string data, int moduleSize, QRCodeGenerator.ECCLevel ECCLevel) {
            using (QRCodeGenerator generator = new QRCodeGenerator())
            using (QRCodeData qrData = generator.CreateQrCode(data, ECCLevel)) {
                return QRCodeImage(qrData, moduleSize);
            }
        }

        private static Bitmap QRCodeImage(QRCodeData qrData, int moduleSize) {
            int side = qrData.ModuleMatrix.Count * moduleSize;
            Bitmap image = new Bitmap(side, side);
            using (Graphics g = Graphics.FromImage(image)) {
                g.Clear(Color.White);
                new QRCoder.Module.SquareModule().Draw(g, 0, 0, moduleSize, Color.Black, Color.White, qrData.ModuleMatrix);
            }
            return image;
        }

        //*************************************************
        // Бланки: поля формы (имя и значение) строками в прямоугольнике
        protected static void DrawPaymentOrder(Graphics g, NameValueCollection nvc, Font font, RectangleF rect) {
            DrawFields(g, nvc, font, rect);
        }

        /// <summary>
        /// The stamp (a file beside the program) is drawn over the fields at x, y from the
        /// rectangle's corner.
        /// </summary>
        protected static void DrawPD4(Graphics g, NameValueCollection nvc, Font font, string stampFile,
            float x, float y, RectangleF rect) {
            DrawFields(g, nvc, font, rect);
            string stampPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, stampFile);
            if (File.Exists(stampPath)) {
                using (Image stamp = Image.FromFile(stampPath)) {
                    g.DrawImage(stamp, rect.Left + x, rect.Top + y, stamp.Width, stamp.Height);
                }
            }
        }

        // Имя поля - слева на 2/5 ширины, значение - справа; строка высотой в перенесенный текст
        private static void DrawFields(Graphics g, NameValueCollection nvc, Font font, RectangleF rect) {
            float nameWidth = rect.Width * 2 / 5;
            float valueWidth = rect.Width - nameWidth;
            float y = rect.Top;
            foreach (string name in nvc.AllKeys) {
                string value = nvc[name] ?? string.Empty;
                float height = Math.Max(g.MeasureString(name, font, (int)nameWidth).Height,
                    g.MeasureString(value, font, (int)valueWidth).Height);
                if (y + height > rect.Bottom) {
                    break;
                }
                // Высота - до низа прямоугольника: строка ровно в измеренную высоту на странице
                // принтера может не уместиться и не выводится
                g.DrawString(name, font, Brushes.Black, new RectangleF(rect.Left, y, nameWidth, rect.Bottom - y));
                g.DrawString(value, font, Brushes.Black, new RectangleF(rect.Left + nameWidth, y, valueWidth, rect.Bottom - y));
                y += height;
                g.DrawLine(Pens.Black, rect.Left, y, rect.Right, y);
                y += font.GetHeight(g) / 4;
            }
        }
    }
}
