/*
 * Sharpens the frame with a 3x3 convolution through conv3x3, then copies imageBuffer back into the
 * input array and returns it.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;

namespace CameraFX
{
    /**
     * Effect: Mean removal
     */
    public class EffectMeanRemoval : EffectBasic
    {
        /// <summary>
        /// The centre 9 minus eight neighbours of 1 sums to 1, the value passed with the kernel;
        /// over a flat area of value v the weighted sum is 9v - 8v = v.
        /// </summary>
        int[] kernel = new int[] { -1, -1, -1, -1, 9, -1, -1, -1, -1 };
        public EffectMeanRemoval()
        {
            this.ImageName = "/images/effect_mean.jpg";
            this.EffectName = "Mean removal";
            this.hasOptions = false;
        }

        public override int[] processFrame(int[] img)
        {
            conv3x3(img, kernel, 1, 0);
            this.imageBuffer.CopyTo(img, 0);
            return img;
        }
    }
}
