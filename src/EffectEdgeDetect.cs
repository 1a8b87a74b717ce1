using System;
using System.Collections.Generic;
using System.Windows.Controls;

namespace CameraFX
{
    /**
     * Effect: Edge detect
     */
    public class EffectEdgeDetect : EffectBasic
    {
        /// <summary>
        /// The weights sum to 0, so flat areas go black and only edges stay light.
        /// </summary>
        int[] kernel = new int[] { -1, -1, -1, -1, 8, -1, -1, -1, -1 };
        public EffectEdgeDetect()
        {
            this.ImageName = "/images/effect_edgedetect.jpg";
            this.EffectName = "Edge detect";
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
