/*
 * Copies each row's left half, reversed, onto its right half in place, making the frame symmetric
 * about its vertical centre line. In the same pass, when an alpha map exists, the source pixel and
 * its copy are each darkened by their own alphaBuffer value.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;

namespace CameraFX
{
    /**
     * Effect: Mirror left
     */
    public class EffectMirrorLeft : EffectBasic
    {
        public EffectMirrorLeft()
        {
            this.ImageName = "/images/effect_mirrorleft.jpg";
            this.EffectName = "Mirror left";
            this.hasOptions = false;
        }

        public override int[] processFrame(int[] img)
        {
            int a, r ,g ,b;
            int pix;
            int midx = this.width / 2;
            int i, j, ind1, ind2;
            for (i = 0; i < this.height; i++)
            {
                // The loop runs j < width/2; with width 5, columns 0 and 1 go to 4 and 3 and
                // column 2 stays.
                for (j = 0; j < midx; j++)
                {
                    ind1 = i * width + j;
                    ind2 = i * width + (this.width - (j + 1));
                    // The copy is made before ind1 is scaled, so the right-hand pixel gets the
                    // unscaled source and is then scaled by the alpha at ind2, which can differ
                    // from the one at ind1.
                    img[ind2] = img[ind1];
                    if (this.hasAlphaMap)
                    {
                        int alpha = this.alphaBuffer[ind1];
                        pix = img[ind1];
                        a = pix >> 24;
                        r = (pix & 0xFF0000) >> 16;
                        g = (pix & 0x00FF00) >> 8;
                        b = pix & 0x0000FF;

                        // Alpha at 0x100 or more leaves the pixel as is; below that, channels are
                        // scaled by alpha/256.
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
