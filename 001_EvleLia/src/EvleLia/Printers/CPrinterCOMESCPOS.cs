/*
 * Turns the base printer's justification, font and image steps into ESC/POS byte commands, which
 * are sent through the port inherited from CPrinterCOM. For images, Brightness first flattens the
 * bitmap into 0..255 gray on white paper. Command_PrintImage then either thresholds that gray at
 * 128 or dithers it with Floyd-Steinberg error diffusion. The resulting bits are packed with the
 * leftmost pixel in the high bit and sent in a single GS v 0 command.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO.Ports;
using System.Runtime.InteropServices;

namespace EvleLia.Printers
{
    /// <summary>
    /// ESC/POS commands shared by the printers that speak it: justification, font and raster
    /// images.
    /// </summary>
    public abstract class CPrinterCOMESCPOS : CPrinterCOM
    {
        protected CPrinterCOMESCPOS(string sPortName, int nBaudRate, Parity parity, bool hardware)
            : base(sPortName, nBaudRate, parity, hardware) {
        }

        // ESC a n: 0 - влево, 1 - по центру, 2 - вправо
        protected override void Command_SetJustification(StringAlignment alignment) {
            // Center sends 1, Far sends 2, and any other alignment (Near) sends 0.
            byte n = (byte)(alignment == StringAlignment.Center ? 1 : alignment == StringAlignment.Far ? 2 : 0);
            m_pPort.Send(new byte[3] { 0x1b, 0x61, n });
        }

        // ESC M n: шрифт принтера
        protected override void Command_SetFont(int font) {
            // Only the low byte of font is sent.
            m_pPort.Send(new byte[3] { 0x1b, 0x4d, (byte)font });
        }

        //*************************************************
        // GS v 0 m xL xH yL yH d1...dk: растровое изображение, 1 бит на точку, старший бит слева
        protected override void Command_PrintImage(Bitmap image, bool threshold, bool doubleWidth, bool doubleHeight) {
            int width = image.Width;
            int height = image.Height;
            // Rows are padded to whole bytes, so a 100-pixel width needs 13 bytes and the last 4
            // bits of each row stay white.
            int rowBytes = (width + 7) / 8;
            float[] gray = Brightness(image);
            // The array starts zeroed, so only black bits need setting; the first 8 bytes are the
            // header.
            byte[] sCmd = new byte[8 + rowBytes * height];
            sCmd[0] = 0x1d; sCmd[1] = 0x76; sCmd[2] = 0x30;
            // In the mode byte, bit 0 asks for double width and bit 1 for double height.
            sCmd[3] = (byte)((doubleWidth ? 1 : 0) | (doubleHeight ? 2 : 0));
            // Sizes are little-endian; 300 row bytes give 0x2C, 0x01.
            sCmd[4] = (byte)(rowBytes & 0xff); sCmd[5] = (byte)(rowBytes >> 8);
            sCmd[6] = (byte)(height & 0xff); sCmd[7] = (byte)(height >> 8);
            for (int y = 0; y < height; y++) {
                for (int x = 0; x < width; x++) {
                    int i = y * width + x;
                    // When dithering, gray[i] already carries the error pushed from earlier
                    // pixels.
                    bool black = gray[i] < 128;
                    if (!threshold) {
                        // Floyd-Steinberg: ошибка округления уходит соседям справа и снизу
                        float error = gray[i] - (black ? 0 : 255);
                        if (x + 1 < width) gray[i + 1] += error * 7 / 16;
                        if (y + 1 < height) {
                            // Error only goes to pixels not yet visited, so each value is final
                            // when its turn comes.
                            if (x > 0) gray[i + width - 1] += error * 3 / 16;
                            gray[i + width] += error * 5 / 16;
                            if (x + 1 < width) gray[i + width + 1] += error / 16;
                        }
                    }
                    if (black) {
                        sCmd[8 + y * rowBytes + x / 8] |= (byte)(0x80 >> (x % 8));
                    }
                }
            }
            m_pPort.Send(sCmd);
        }

        // Яркость каждой точки 0..255; прозрачные точки - на белой бумаге
        private static float[] Brightness(Bitmap image) {
            Rectangle rect = new Rectangle(0, 0, image.Width, image.Height);
            // Locking as 32bpp ARGB makes each int one pixel, whatever the source format.
            BitmapData data = image.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            int[] pixels = new int[image.Width * image.Height];
            for (int y = 0; y < image.Height; y++) {
                // Stride can be larger than the row's pixels, so rows are copied one at a time to
                // skip the padding.
                Marshal.Copy(data.Scan0 + y * data.Stride, pixels, y * image.Width, image.Width);
            }
            image.UnlockBits(data);
            float[] gray = new float[pixels.Length];
            for (int i = 0; i < pixels.Length; i++) {
                Color c = Color.FromArgb(pixels[i]);
                // Standard Rec. 601 luma weights.
                float luma = 0.299f * c.R + 0.587f * c.G + 0.114f * c.B;
                // Alpha blends the pixel toward white: A=0 gives 255, A=255 keeps the luma, and
                // black at A=128 gives about 127.
                gray[i] = 255 - (255 - luma) * c.A / 255;
            }
            return gray;
        }
    }
}
