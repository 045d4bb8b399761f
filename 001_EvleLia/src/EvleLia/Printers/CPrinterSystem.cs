using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.Drawing.Printing;

namespace EvleLia.Printers
{
    /// <summary>
    /// A printer installed in the system (the default one when the name is empty), printed to
    /// with PrintDocument. What a check holds is collected and printed on pages as one document
    /// when the check is cut. It has no port, dispenser or retracting.
    /// </summary>
    public class CPrinterSystem : CPrinter
    {
        // Часть чека: высота на странице page с отметки y; рисуется, если draw
        private delegate float Part(Graphics g, RectangleF page, float y, bool draw);

        // Картинки для чекового принтера: 203 точки на дюйм (8 точек на мм)
        private const float DOTS_PER_INCH = 203f;
        private readonly string m_sPrinterName;
        private readonly List<Part> m_parts = new List<Part>();
        private float m_fontSize = 10f;
        private StringAlignment m_alignment = StringAlignment.Near;

        public CPrinterSystem(string sPrinterName) {
            m_sPrinterName = sPrinterName ?? string.Empty;
        }

        protected override void FreeManagedResources() {
        }

        private bool Installed() {
            if (m_sPrinterName == string.Empty) {
                return new PrinterSettings().IsValid;
            }
            foreach (string name in PrinterSettings.InstalledPrinters) {
                if (name == m_sPrinterName) {
                    return true;
                }
            }
            return false;
        }

        public override bool OpenPort() {
            return Installed();
        }

        public override void ClosePort() {
        }

        protected override void Command_GetState(out EnumPrinterState lpnState) {
            lpnState = Installed() ? EnumPrinterState.PRINTER_STATE_OK : EnumPrinterState.PRINTER_STATE_UNDEFINED;
        }

        protected override void Command_Init() { }
        protected override void Command_ClearDispenser() { }
        protected override void Command_Retracting() { }
        protected override void Command_Dispense() { }

        // Шрифт 0 - обычный, остальные - мелкий, как шрифт B чекового принтера
        protected override void Command_SetFont(int font) {
            m_fontSize = font == 0 ? 10f : 8f;
        }

        protected override void Command_SetJustification(StringAlignment alignment) {
            m_alignment = alignment;
        }

        //*************************************************
        // Текст чека - по строке на часть, чтобы длинный чек переходил на следующую страницу
        protected override void Command_PrintString(string text, string qrcode) {
            string[] lines = text.Replace("\r", string.Empty).Split('\n');
            int count = text.EndsWith("\n") ? lines.Length - 1 : lines.Length;
            float size = m_fontSize;
            StringAlignment alignment = m_alignment;
            for (int i = 0; i < count; i++) {
                string line = lines[i];
                m_parts.Add((g, page, y, draw) => {
                    using (Font font = new Font(FontFamily.GenericMonospace, size))
                    using (StringFormat format = new StringFormat() { Alignment = alignment }) {
                        SizeF measured = g.MeasureString(line.Length > 0 ? line : " ", font, (int)page.Width, format);
                        if (draw) {
                            g.DrawString(line, font, Brushes.Black, new RectangleF(page.Left, y, page.Width, page.Bottom - y), format);
                        }
                        return measured.Height;
                    }
                });
            }
            if (qrcode != null && qrcode != string.Empty) {
                Command_PrintQRCode(qrcode);
            }
        }

        protected override void Command_PrintQRCode(string data, byte moduleSize = 4, QRCoder.QRCodeGenerator.ECCLevel ECCLevel = QRCoder.QRCodeGenerator.ECCLevel.M) {
            if (data != null && data != string.Empty) {
                AddImage(QRCodeImage(data, moduleSize, ECCLevel), StringAlignment.Center, 1, 1);
            }
        }

        // Страница печатается в оттенках серого, так что порог не нужен
        protected override void Command_PrintImage(Bitmap image, bool threshold, bool doubleWidth, bool doubleHeight) {
            AddImage(image, m_alignment, doubleWidth ? 2 : 1, doubleHeight ? 2 : 1);
        }

        private void AddImage(Bitmap image, StringAlignment alignment, int scaleX, int scaleY) {
            m_parts.Add((g, page, y, draw) => {
                float width = image.Width * scaleX * 72f / DOTS_PER_INCH;
                float height = image.Height * scaleY * 72f / DOTS_PER_INCH;
                // Шире или выше страницы - уменьшается до нее
                float scale = Math.Min(1f, Math.Min(page.Width / width, page.Height / height));
                width *= scale;
                height *= scale;
                if (draw) {
                    float x = alignment == StringAlignment.Center ? page.Left + (page.Width - width) / 2
                        : alignment == StringAlignment.Far ? page.Right - width : page.Left;
                    g.DrawImage(image, x, y, width, height);
                }
                return height;
            });
        }

        //*************************************************
        // Бланки - каждый на своей странице целиком
        protected override void Command_PrintPaymentOrder(NameValueCollection nvc) {
            AddForm(11f, (g, font, page) => DrawPaymentOrder(g, nvc, font, page));
        }

        protected override void Command_PrintPD4(NameValueCollection nvc) {
            AddForm(12f, (g, font, page) => DrawPD4(g, nvc, font, "stamp_pnko_bw.png", 170f, 80f, page));
        }

        private void AddForm(float fontSize, Action<Graphics, Font, RectangleF> drawForm) {
            m_parts.Add((g, page, y, draw) => {
                if (draw) {
                    using (Font font = new Font(FontFamily.GenericSansSerif, fontSize)) {
                        drawForm(g, font, page);
                    }
                }
                return page.Height;
            });
        }

        //*************************************************
        // Отрезка: собранный чек печатается одним документом
        protected override void Command_Cut() {
            List<Part> parts = new List<Part>(m_parts);
            m_parts.Clear();
            if (parts.Count == 0) {
                return;
            }
            int next = 0;
            using (PrintDocument document = new PrintDocument()) {
                if (m_sPrinterName != string.Empty) {
                    document.PrinterSettings.PrinterName = m_sPrinterName;
                }
                document.DocumentName = "MilaLin";
                document.PrintController = new StandardPrintController();
                document.PrintPage += (sender, e) => {
                    // Страница - в пунктах (1/72 дюйма): Mono ставит текст в пунктах при любой
                    // единице страницы, а поля страницы даны в сотых долях дюйма
                    e.Graphics.PageUnit = GraphicsUnit.Point;
                    Rectangle margins = e.MarginBounds;
                    RectangleF page = new RectangleF(margins.X * 0.72f, margins.Y * 0.72f, margins.Width * 0.72f, margins.Height * 0.72f);
                    float y = page.Top;
                    // Часть, которая не помещается, уходит на следующую страницу, если эта не пуста
                    while (next < parts.Count) {
                        float height = parts[next](e.Graphics, page, y, false);
                        if (y > page.Top && y + height > page.Bottom) {
                            break;
                        }
                        parts[next](e.Graphics, page, y, true);
                        y += height;
                        next++;
                    }
                    e.HasMorePages = next < parts.Count;
                };
                document.Print();
            }
        }
    }
}
