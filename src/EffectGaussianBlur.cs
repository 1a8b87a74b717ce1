/*
 * Blurs the frame with a 3x3 convolution through the base helper conv3x3, then copies imageBuffer
 * over the input array from index 0 and returns it.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;

namespace CameraFX
{
    /**
     * Effect: Gaussian blur
     */
    public class EffectGaussianBlur : EffectBasic
    {
        /// <summary>
        /// The weights sum to 16, the same value passed to conv3x3 with the kernel.
        /// </summary>
        int[] kernel = new int[] { 1, 2, 1, 2, 4, 2, 1, 2, 1 };
        public EffectGaussianBlur()
        {
            this.ImageName = "/images/effect_gaussian.jpg";
            this.EffectName = "Gaussian blur";
            this.hasOptions = false;
        }

        public override int[] processFrame(int[] img)
        {
            conv3x3(img, kernel, 16, 0);
            this.imageBuffer.CopyTo(img, 0);
            return img;
        }
    }
}
