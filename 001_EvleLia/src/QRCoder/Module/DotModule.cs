/*
 * Draws a module matrix as filled circles. Each BitArray is one row, and each set bit becomes a
 * dark circle of diameter pixelsPerModule in its cell. The position steps right by one cell per
 * bit and down by one cell per row, starting at the offsets. For example, zero-based row 2, column
 * 3 with offsets of 10 and 4 pixels per module lands at x = 22, y = 18. Light cells are not
 * painted, so the existing background shows through.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Collections;

namespace QRCoder.Module
{
    public class DotModule : ModuleInterface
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
                            gfx.FillEllipse(darkBrush, xoffset, yoffset, pixelsPerModule, pixelsPerModule);
                        xoffset = xoffset + pixelsPerModule;
                    }
                    yoffset = yoffset + pixelsPerModule;
                }
            }
        }
    }
}
