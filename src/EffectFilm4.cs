/*
 * Recolours every pixel of a packed ARGB frame in place with a film-like tint and returns the same
 * array. Each channel is scaled to 0..1 and compared with the mean of the other two. It is then
 * multiplied by the inverted excesses of those two channels and clamped back to a byte. With an
 * alpha map, the alphaBuffer value darkens the result, and the pixel's top byte is kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;

namespace CameraFX
{
    /**
     * Effect: Film 4
     */
    public class EffectFilm4 : EffectBasic
    {
        public EffectFilm4()
        {
            this.ImageName = "/images/effect_film4.jpg";
            this.EffectName = "Film 4";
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
                    // The signed shift copies the sign bit into a, so a is masked back to one byte
                    // when the pixel is rebuilt.
                    a = pix >> 24;
                    r = (pix & 0xFF0000) >> 16;
                    g = (pix & 0x00FF00) >> 8;
                    b = pix & 0x0000FF;

                    double rgbR = r / 255.0;
                    double rgbG = g / 255.0;
                    double rgbB = b / 255.0;

                    double red = rgbR - ((rgbG + rgbB) / 2);
                    double green = rgbG - ((rgbR + rgbB) / 2);
                    double blue = rgbB - ((rgbR + rgbG) / 2);

                    // Each excess lies in -1..1, so the inverted factor lies in 0..2; a pixel with
                    // equal channels gets factors of 1 and keeps its value up to truncation.
                    red = 1.0 - red;
                    green = 1.0 - green;
                    blue = 1.0 - blue;

                    double filmR = green * blue * rgbR;
                    double filmG = red * blue * rgbG;
                    double filmB = red * green * rgbB;

                    r = (int)(filmR * 255.0);
                    g = (int)(filmG * 255.0);
                    b = (int)(filmB * 255.0);

                    // Products can pass 1: pure red 255,0,0 gives filmR = 1.5 * 1.5 * 1 = 2.25,
                    // which is 573 and clamps to 255.
                    r = Math.Max(0, Math.Min(255, r));
                    g = Math.Max(0, Math.Min(255, g));
                    b = Math.Max(0, Math.Min(255, b));

                    if (this.hasAlphaMap)
                    {
                        int alpha = this.alphaBuffer[index];
                        // Values of 0x100 and above leave the pixel unscaled; smaller ones
                        // multiply each channel by alpha/256, so 200 at alpha 128 becomes 100.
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
