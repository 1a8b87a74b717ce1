/*
 * Copies the upper half of the frame, flipped, over the lower half in place, so the image becomes
 * symmetric about its horizontal centre line. Afterwards, if an alpha map is present, every pixel
 * is darkened by its alphaBuffer value.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;

namespace CameraFX
{
    /**
     * Effect: Mirror top
     */
    public class EffectMirrorTop : EffectBasic
    {
        public EffectMirrorTop()
        {
            this.ImageName = "/images/effect_mirrortop.jpg";
            this.EffectName = "Mirror top";
            this.hasOptions = false;
        }

        public override int[] processFrame(int[] img)
        {
            int a, r ,g ,b;
            int pix;
            int midy = this.height / 2;
            int w = this.width;
            int i, j1, j2;

            // Row i overwrites row height-1-i for the top half only; with height 5, rows 0 and 1
            // go to rows 4 and 3 and row 2 is kept.
            for (i = 0; i < midy; i++)
            {
                j1 = i * width;
                j2 = (height - (i + 1)) * width;
                Array.Copy(img, j1, img, j2, w);
            }

            if (this.hasAlphaMap)
            {
                for (i = 0; i < img.Length; i++)
                {
                    pix = img[i];
                    a = pix >> 24;
                    r = (pix & 0xFF0000) >> 16;
                    g = (pix & 0x00FF00) >> 8;
                    b = pix & 0x0000FF;

                    // Values of 0x100 and above skip both the scaling and the write-back.
                    int alpha = this.alphaBuffer[i];
                    if (alpha < 0x100)
                    {
                        r = (r * alpha) >> 8;
                        g = (g * alpha) >> 8;
                        b = (b * alpha) >> 8;

                        img[i] = ((a & 0xff) << 24) | ((r & 0xff) << 16) | ((g & 0xff) << 8) | (b & 0xff);
                    }
                }
            }

            return img;
        }
    }
}
