using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;

namespace CameraFX
{
    /**
     * Effect: Film 1
     */
    public class EffectFilm1 : EffectBasic
    {
        /// <summary>
        /// Per channel (red, green, blue) on the 0..1 scale: each becomes channel * scale + lift.
        /// </summary>
        private readonly double[] scale;
        private readonly double[] lift;

        /// <summary>
        /// Warm film: red is lifted and blue held back, e.g. (200, 100, 50) becomes (240, 105, 40).
        /// </summary>
        public EffectFilm1() : this("Film 1", "/images/effect_film1.jpg", new[] { 1.15, 1.0, 0.8 }, new[] { 0.04, 0.02, 0.0 })
        {
        }

        /// <summary>
        /// The other film looks differ from this one only in their per-channel scale and lift.
        /// </summary>
        protected EffectFilm1(string effectName, string imageName, double[] scale, double[] lift)
        {
            this.ImageName = imageName;
            this.EffectName = effectName;
            this.hasOptions = false;
            this.scale = scale;
            this.lift = lift;
        }

        /// <summary>
        /// Scales and lifts each channel, clamped to 0..255. The mask is applied last.
        /// </summary>
        public override int[] processFrame(int[] img)
        {
            int a, r ,g ,b;
            int pix;
            int index = 0;
            double scaleR = scale[0], scaleG = scale[1], scaleB = scale[2];
            double liftR = lift[0], liftG = lift[1], liftB = lift[2];
            unchecked
            {
                for (; index < img.Length; index++)
                {
                    pix = img[index];
                    a = pix >> 24;
                    r = (pix & 0xFF0000) >> 16;
                    g = (pix & 0x00FF00) >> 8;
                    b = pix & 0x0000FF;

                    double rgbR = r / 255.0;
                    double rgbG = g / 255.0;
                    double rgbB = b / 255.0;

                    r = (int)((rgbR * scaleR + liftR) * 255.0);
                    g = (int)((rgbG * scaleG + liftG) * 255.0);
                    b = (int)((rgbB * scaleB + liftB) * 255.0);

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
