/*
 * Inverts each colour channel in place, so v becomes 255 - v, while keeping the top byte, then
 * optionally darkens the inverted result with the alpha map.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;

namespace CameraFX
{
    /**
     * Effect: Negative
     */
    public class EffectNegative : EffectBasic
    {
        public EffectNegative()
        {
            this.ImageName = "/images/effect_negative.jpg";
            this.EffectName = "Negative";
            this.hasOptions = false;
        }

        public override int[] processFrame(int[] img)
        {
            int a, r ,g ,b;
            int pix;
            int index = 0, alpha;
            unchecked
            {
                for (; index < img.Length; index++)
                {
                    pix = img[index];
                    a = pix >> 24;
                    r = (pix & 0xFF0000) >> 16;
                    g = (pix & 0x00FF00) >> 8;
                    b = pix & 0x0000FF;

                    // Inversion comes before the alpha scaling, so a pixel with alpha 0 ends black
                    // whatever its colour: 20 becomes 235, then 235 * 0 >> 8 = 0.
                    r = 255 - r;
                    g = 255 - g;
                    b = 255 - b;
                    if (this.hasAlphaMap)
                    {
                        alpha = this.alphaBuffer[index];
                        if (alpha < 0x100)
                        {
                            r = (r * alpha) >> 8;
                            g = (g * alpha) >> 8;
                            b = (b * alpha) >> 8;
                        }
                    }
                    // The signed shift sign-extends a, so it is masked back to one byte here.
                    img[index] = ((a & 0xff) << 24) | ((r & 0xff) << 16) | ((g & 0xff) << 8) | (b & 0xff);
                }
            }
            return img;
        }
    }
}
