/*
 * Turns every pixel grey in place by writing one luminance value into the red, green and blue
 * bytes while keeping the top byte. An alpha map, when present, darkens that value first.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;

namespace CameraFX
{
    /**
     * Effect: Gray
     */
    public class EffectGray : EffectBasic
    {
        public EffectGray()
        {
            this.ImageName = "/images/effect_gray.jpg";
            this.EffectName = "Gray";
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
                    r = (pix & 0xFF0000) >> 16;
                    g = (pix & 0x00FF00) >> 8;
                    b = pix & 0x0000FF;
                    int paintColor;
                    // For equal channels v the weighted formula also gives (64v + 32) >> 6 = v, so
                    // this branch only skips the arithmetic.
                    if (r == g && g == b)
                    {
                        paintColor = r; //abort gray
                    }
                    else
                    {
                        // The weights 19+38+7 sum to 64; adding 32 rounds and >>6 divides by 64.
                        // For r=200, g=100, b=50: 7982>>6 = 124.
                        paintColor = ((r * 19) + (g * 38) + (b * 7) + 32) >> 6;
                    }
                    if (this.hasAlphaMap)
                    {
                        int alpha = this.alphaBuffer[index];
                        // At 0x100 or above the grey value is left as is; below, it is scaled by
                        // alpha/256, so 124 at alpha 64 becomes 31.
                        if (alpha < 0x100)
                        {
                            paintColor = (paintColor * alpha) >> 8;
                        }
                    }
                    // The signed shift sign-extends a, so it is masked back to one byte here.
                    img[index] = ((a & 0xff) << 24) | ((paintColor & 0xff) << 16) | ((paintColor & 0xff) << 8) | (paintColor & 0xff);
                }
            }
            return img;
        }
    }
}
