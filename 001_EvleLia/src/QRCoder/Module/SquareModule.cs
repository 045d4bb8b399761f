/*
 * Draws a module matrix as filled squares. Each BitArray is one row, and each set bit becomes a
 * dark pixelsPerModule square in its cell. The position steps right by one cell per bit and down
 * by one cell per row, starting at the offsets. For example, zero-based row 1, column 2 with
 * offset 0 and 5 pixels per module lands at x = 10, y = 5. Light cells are left unpainted.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Collections;

namespace QRCoder.Module
{
    public class SquareModule : ModuleInterface
    {
        public void Draw(Graphics gfx, int offsetX, int offsetY, int pixelsPerModule, Color darkColor, Color lightColor, List<BitArray> ModuleMatrix)
        {
            using (var lightBrush = new SolidBrush(lightColor))
            using (var darkBrush = new SolidBrush(darkColor))
            {
                int yoffset = offsetY;
                foreach (BitArray basicModule in ModuleMatrix)
                {
                    int xoffset = offsetX;
                    foreach (bool blackPixel in basicModule)
                    {
                        if (blackPixel)
                            gfx.FillRectangle(darkBrush, xoffset, yoffset, pixelsPerModule, pixelsPerModule);
                        xoffset = xoffset + pixelsPerModule;
                    }
                    yoffset = yoffset + pixelsPerModule;
                }
            }
        }
    }
}
