using System;
using System.Collections.Generic;
using System.Windows.Controls;

namespace CameraFX
{
    /**
     * Effect: Black and white
     */
    public class EffectBlackAndWhite : EffectBasic
    {
        /// <summary>
        /// The middle of the brightness range; pixels at or above it turn white, the others black.
        /// </summary>
        private const int middle = 128;

        public EffectBlackAndWhite()
        {
            this.ImageName = "/images/effect_blackandwhite.jpg";
            this.EffectName = "Black and white";
            this.hasOptions = false;
        }

        /// <summary>
        /// Each pixel becomes black or white by its brightness, the channel mean that
        /// colorize_brightness leaves in brightnessBuffer. The mask then darkens the white.
        /// </summary>
        public override int[] processFrame(int[] img)
        {
            colorize_brightness(img);

            int a, paintColor;
            unchecked
            {
                for (int index = 0; index < img.Length; index++)
                {
                    a = img[index] >> 24;
                    paintColor = brightnessBuffer[index] < middle ? 0 : 255;

                    if (this.hasAlphaMap)
                    {
                        int alpha = this.alphaBuffer[index];
                        if (alpha < 0x100)
                        {
                            paintColor = (paintColor * alpha) >> 8;
                        }
                    }
                    img[index] = ((a & 0xff) << 24) | ((paintColor & 0xff) << 16) | ((paintColor & 0xff) << 8) | (paintColor & 0xff);
                }
            }
            return img;
        }
    }
}
