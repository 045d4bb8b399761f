/*
 * Contract for drawing a QR module matrix onto a Graphics at a given offset and scale, implemented
 * by the dot and square renderers.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Collections;

namespace QRCoder
{
    public interface ModuleInterface
    {
        void Draw(Graphics gfx, int offsetX, int offsetY, int pixelsPerModule, Color darkColor, Color lightColor, List<BitArray> ModuleMatrix);
    }
}
