using System;
using System.IO.IsolatedStorage;
using System.Windows;
using System.Windows.Controls;
namespace CameraFX
{
    public class EffectRedonly : EffectBasic
    {
        public EffectRedonly()
        {
            this.ImageName = "/images/effect_redonly.jpg";
            this.EffectName = "Red only";
            this.hasOptions = false;
        }

        /// <summary>
        /// Keeps only the red channel and alpha; green and blue are set to 0 for every pixel.
        /// </summary>
        public override int[] processFrame(int[] img)
        {
            int a, b, c, d, e, aF;
            for (int i = 0; i < img.Length; i++)
            {
                e = img[i];
                d = e >> 24;
                a = (e & 0x00FF0000) >> 16;
                b = 0;
                c = 0;

                if (hasAlphaMap)
                {
                    aF = alphaBuffer[i];
                    // Mask values below 256 fade only the red channel, since green and blue are
                    // already 0.
                    if (aF < 256)
                    {
                        a = (a * aF) >> 8;
                    }
                }
                img[i] = ((d & 0xFF) << 24) | ((a & 0xFF) << 16) | ((b & 0xFF) << 8) | (c & 0xFF);
            }

            return img;
        }
    }
}
