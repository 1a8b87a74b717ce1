using System;
using System.Collections.Generic;
using System.Windows.Controls;

namespace CameraFX
{
    /**
     * Effect: Extract color
     */
    public class EffectExtractColor : EffectBasic
    {
        /// <summary>
        /// How far red must stand above both green and blue for a pixel to keep its colour.
        /// </summary>
        private const int dominance = 64;

        public EffectExtractColor()
        {
            this.ImageName = "/images/effect_extractcolor.jpg";
            this.EffectName = "Extract color";
            this.hasOptions = false;
        }

        /// <summary>
        /// Red pixels keep their colour, every other pixel turns to its gray value, weighted as
        /// EffectGray does. The mask is applied last.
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
                    a = pix >> 24;
                    r = (pix & 0xFF0000) >> 16;
                    g = (pix & 0x00FF00) >> 8;
                    b = pix & 0x0000FF;

                    if (r <= g + dominance || r <= b + dominance)
                    {
                        r = g = b = ((r * 7) + (g * 38) + (b * 19) + 32) >> 6;
                    }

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
