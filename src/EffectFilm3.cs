using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;

namespace CameraFX
{
    /**
     * Effect: Film 3
     */
    public class EffectFilm3 : EffectBasic
    {
        public EffectFilm3()
        {
            this.ImageName = "/images/effect_film3.jpg";
            this.EffectName = "Film 3";
            this.hasOptions = false;
        }

        /// <summary>
        /// Faded film: blacks are lifted and contrast lowered, e.g. (200, 100, 50) becomes (188, 105, 60).
        /// The mask is applied last.
        /// </summary>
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
                    a = (int)(pix >> 24);
                    r = (int)((pix & 0xFF0000) >> 16);
                    g = (int)((pix & 0x00FF00) >> 8);
                    b = (int)(pix & 0x0000FF);

                    double rgbR = r / 255.0;
                    double rgbG = g / 255.0;
                    double rgbB = b / 255.0;

                    r = (int)((0.15 + rgbR * 0.75) * 255.0);
                    g = (int)((0.12 + rgbG * 0.75) * 255.0);
                    b = (int)((0.1 + rgbB * 0.7) * 255.0);

                    r = Math.Max(0, Math.Min(255, r));
                    g = Math.Max(0, Math.Min(255, g));
                    b = Math.Max(0, Math.Min(255, b));

                    if (this.hasAlphaMap)
                    {
                        int alpha = this.alphaBuffer[index];
                        if (alpha < 0x100)
                        {
                            r = (r * alpha) >> 8;
                            g = (g * alpha) >> 8;
                            b = (b * alpha) >> 8;
                        }
                    }
                    img[index] = ((a & 0xff) << 24) | ((r & 0xff) << 16) | ((g & 0xff) << 8) | (b & 0xff);
                }
            }
            return img;
        }
    }
}
