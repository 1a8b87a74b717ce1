/*
 * Keeps only the red channel of each pixel, zeroing green and blue and keeping the original alpha
 * byte. Red is scaled by the alpha map when one exists, and the effect has no options.
 */
using System;
using System.IO.IsolatedStorage;
using System.Windows;
using System.Windows.Controls;
namespace CameraFX
{
    public class EffectRedonly : EffectBasic
    {
        public EffectRedonly()
        {
            this.ImageName = "/images/effect_redonly.jpg";
            this.EffectName = "Red only";
            this.hasOptions = false;
        }

        public override int[] processFrame(int[] img)
        {
            int r, g, b, a, pix, alpha;
            for (int i = 0; i < img.Length; i++)
            {
                pix = img[i];
                a = pix >> 24;
                r = (pix & 0x00FF0000) >> 16;
                g = 0;
                b = 0;

                if (hasAlphaMap)
                {
                    alpha = alphaBuffer[i];
                    // Only red is scaled, because green and blue are already zero.
                    if (alpha < 256)
                    {
                        r = (r * alpha) >> 8;
                    }
                }
                img[i] = ((a & 0xFF) << 24) | ((r & 0xFF) << 16) | ((g & 0xFF) << 8) | (b & 0xFF);
            }

            return img;
        }
    }
}
