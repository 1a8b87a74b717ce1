/*
 * Mirrors the frame left to right in place by swapping each pixel in the left half of a row with
 * its counterpart at the right end. The swap and the optional alpha darkening happen in one pass.
 * Each of the two swapped pixels is scaled by the alphaBuffer value at its new index right after
 * it lands there.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;

namespace CameraFX
{
    /**
     * Effect: Flip vertical
     */
    public class EffectFlipVertical : EffectBasic
    {
        public EffectFlipVertical()
        {
            this.ImageName = "/images/effect_flipv.jpg";
            this.EffectName = "Flip vertical";
            this.hasOptions = false;
        }

        public override int[] processFrame(int[] img)
        {
            int a, r ,g ,b;
            int pix;
            int i, j, ind1,ind2;
            int midx = this.width / 2;
            for (i = 0; i < this.height; i++)
            {
                // j stops before width/2, so for width 5 columns 0 and 4 and columns 1 and 3 are
                // swapped.
                for (j = 0; j < midx; j++)
                {
                    ind1 = i * width + j;
                    // ind2 is the mirror of ind1 in the same row, column width-1-j.
                    ind2 = i * width + (this.width - (j + 1));
                    pix = img[ind1];
                    img[ind1] = img[ind2];
                    img[ind2] = pix;

                    if (this.hasAlphaMap)
                    {
                        int alpha = this.alphaBuffer[ind1];
                        pix = img[ind1];
                        a = pix >> 24;
                        r = (pix & 0xFF0000) >> 16;
                        g = (pix & 0x00FF00) >> 8;
                        b = pix & 0x0000FF;
                        // Values of 0x100 or more mean no scaling; smaller ones multiply each
                        // channel by alpha/256, e.g. 100 at alpha 64 becomes 25.
                        if (alpha < 0x100)
                        {
                            r = (r * alpha) >> 8;
                            g = (g * alpha) >> 8;
                            b = (b * alpha) >> 8;
                            img[ind1] = ((a & 0xff) << 24) | ((r & 0xff) << 16) | ((g & 0xff) << 8) | (b & 0xff);
                        }

                        alpha = this.alphaBuffer[ind2];
                        pix = img[ind2];
                        a = pix >> 24;
                        r = (pix & 0xFF0000) >> 16;
                        g = (pix & 0x00FF00) >> 8;
                        b = pix & 0x0000FF;
                        if (alpha < 0x100)
                        {
                            r = (r * alpha) >> 8;
                            g = (g * alpha) >> 8;
                            b = (b * alpha) >> 8;
                            img[ind2] = ((a & 0xff) << 24) | ((r & 0xff) << 16) | ((g & 0xff) << 8) | (b & 0xff);
                        }
                    }
                }
            }
            return img;
        }
    }
}
