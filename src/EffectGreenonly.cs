/*
 * Keeps only the green channel of each pixel in place, zeroing red and blue and preserving the top
 * byte; with an alpha map, green is scaled by the pixel's alphaBuffer value.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;

namespace CameraFX
{
    /**
     * Effect: Green only
     */
    public class EffectGreenonly : EffectBasic
    {
        public EffectGreenonly()
        {
            this.ImageName = "/images/effect_greenonly.jpg";
            this.EffectName = "Green only";
            this.hasOptions = false;
        }

        public override int[] processFrame(int[] img)
        {
            int a, r ,g ,b;
            int pix;
            int index = 0;
            unchecked
            {
                for (; index < img.Length; index++)
                {
                    pix = img[index];
                    a = pix >> 24;
                    // Red and blue are set to zero rather than read, so only the green byte and
                    // the top byte of the source survive.
                    r = 0;
                    g = (pix & 0x00FF00) >> 8;
                    b = 0;

                    if (this.hasAlphaMap)
                    {
                        int alpha = this.alphaBuffer[index];
                        // Only values below 0x100 scale; green 200 at alpha 64 becomes 50.
                        if (alpha < 0x100)
                        {
                            g = (g * alpha) >> 8;
                        }
                    }
                    img[index] = ((a & 0xff) << 24) | ((r & 0xff) << 16) | ((g & 0xff) << 8) | (b & 0xff);
                }
            }
            return img;
        }
    }
}
