/*
 * Maps each pixel's brightness onto a false-colour ramp in place, then lets an optional alpha map
 * dim the result. The average of red, green and blue picks the colour. Darker pixels run from red
 * to yellow, and brighter ones run from yellow toward blue.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;
using System.IO.IsolatedStorage;

namespace CameraFX
{
    public class EffectThermal : EffectBasic
    {
        public EffectThermal()
        {
            ImageName = "/images/effect_thermal.jpg";
            EffectName = "Thermal";
            hasOptions = false;
        }

        public override int[] processFrame(int[] img)
        {
            int r, g, b, ai, p, alpha;
            int avg, diff;

            for (int i = 0; i < img.Length; i++)
            {
                p = img[i];
                ai = (p >> 24);
                r = (p & 0xFF0000) >> 16;
                g = (p & 0xFF00) >> 8;
                b = (p & 0xFF);

                avg = (r + g + b) / 3;

                // diff selects the half, and g becomes twice the distance into that half, from 0
                // to 254.
                diff = avg < 128 ? 0 : 1;
                g = ((avg - diff * 128) << 8) / 128;

                // Example: an average of 0 gives (255,0,0), 64 gives (255,128,0), 128 gives
                // (255,255,0), 192 gives (127,127,128), and 255 gives (1,1,254).
                if (diff == 0)
                {
                    r = g + (255 - g);
                    b = 0;
                }
                else
                {
                    r = (255 - g);
                    b = g;
                    g = (255 - g);
                }
                r = Math.Max(0, Math.Min(255, r));
                g = Math.Max(0, Math.Min(255, g));
                b = Math.Max(0, Math.Min(255, b));

                if (hasAlphaMap)
                {
                    alpha = alphaBuffer[i];
                    if (alpha < 256)
                    {
                        r = (r * alpha) >> 8;
                        g = (g * alpha) >> 8;
                        b = (b * alpha) >> 8;
                    }
                }

                img[i] = (ai & 0xFF) << 24 | (r & 0xFF) << 16 | (g & 0xFF) << 8 | (b & 0xFF);
            }
            return img;
        }
    }
}
