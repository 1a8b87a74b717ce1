/*
 * Reverses the order of the frame's rows in place, exchanging row i with row height-1-i through a
 * one-row scratch array, so the image is turned upside down. After the swap, if an alpha map is
 * present, every pixel is darkened by the alphaBuffer value at its new position.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;

namespace CameraFX
{
    /**
     * Effect: Flip horizontal
     */
    public class EffectFlipHorizontal : EffectBasic
    {
        public EffectFlipHorizontal()
        {
            this.ImageName = "/images/effect_fliph.jpg";
            this.EffectName = "Flip horizontal";
            this.hasOptions = false;
        }

        public override int[] processFrame(int[] img)
        {
            int a, r ,g ,b;
            int pix;
            int midy = this.height / 2;
            int w = this.width;
            int[] row = new int[width];
            int i,j1,j2;

            // Only the top half is walked, and with an odd height the middle row stays put; for
            // height 5, rows 0 and 4 and rows 1 and 3 are swapped.
            for (i = 0; i < midy; i++)
            {
                j1 = i * width;
                j2 = (height - (i + 1)) * width;
                // The scratch row is needed because copying one row straight over the other would
                // lose it before the second copy.
                Array.Copy(img, j1, row, 0, w);
                Array.Copy(img, j2, img, j1, w);
                Array.Copy(row, 0, img, j2, w);
            }
            row = null;

            if (this.hasAlphaMap)
            {
                for (i = 0; i < img.Length; i++)
                {
                    pix = img[i];
                    a = pix >> 24;
                    r = (pix & 0xFF0000) >> 16;
                    g = (pix & 0x00FF00) >> 8;
                    b = pix & 0x0000FF;

                    int alpha = this.alphaBuffer[i];
                    // At 0x100 or above the pixel is neither scaled nor written back.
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
