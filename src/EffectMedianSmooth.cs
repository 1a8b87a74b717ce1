/*
 * Smooths the frame by a 3x3 convolution with nine equal weights through conv3x3, then copies
 * imageBuffer back into the input array before returning it.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;

namespace CameraFX
{
    /**
     * Effect: Mean smooth
     */
    public class EffectMedianSmooth : EffectBasic
    {
        /// <summary>
        /// All nine weights are 1, summing to 9, the value passed with the kernel.
        /// </summary>
        int[] kernel = new int[] { 1, 1, 1, 1, 1, 1, 1, 1, 1 };
        public EffectMedianSmooth()
        {
            this.ImageName = "/images/effect_median.jpg";
            this.EffectName = "Median smooth";
            this.hasOptions = false;
        }

        public override int[] processFrame(int[] img)
        {
            conv3x3(img, kernel, 9, 0);
            this.imageBuffer.CopyTo(img, 0);
            return img;
        }
    }
}
