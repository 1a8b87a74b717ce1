/*
 * Reduces each frame to its blue channel: red and green become 0, alpha is kept, and with a mask
 * on, blue is scaled by the mask value.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;

namespace CameraFX
{
    /**
     * Effect: Blue only
     */
    public class EffectBlueonly : EffectBasic
    {
        public EffectBlueonly()
        {
            this.ImageName = "/images/effect_blueonly.jpg";
            this.EffectName = "Blue only";
            this.hasOptions = false;
        }

        /// <summary>
        /// Keeps only the blue channel, with red and green forced to 0. The mask scales blue only.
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
                    // The arithmetic shift makes an alpha of 0xFF come out as -1; the & 0xff when
                    // packing turns it back into 255.
                    a = pix >> 24;
                    r = 0;
                    g = 0;
                    b = pix & 0x0000FF;

                    if (this.hasAlphaMap)
                    {
                        int alpha = this.alphaBuffer[index];
                        if (alpha < 0x100)
                        {
                            // Mask values below 0x100 scale blue, e.g. blue 200 at mask 128 gives
                            // (200*128)>>8 = 100.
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
