using System;
using System.Collections.Generic;
using System.Windows.Controls;

namespace CameraFX
{
    /**
     * Effect: Emboss
     */
    public class EffectEmboss : EffectBasic
    {
        /// <summary>
        /// The weights sum to 0 and the offset is 127, so flat areas go mid-gray; an edge comes out
        /// light where the bottom-right side is brighter and dark where the top-left side is.
        /// </summary>
        int[] kernel = new int[] { -1, -1, 0, -1, 0, 1, 0, 1, 1 };
        public EffectEmboss()
        {
            this.ImageName = "/images/effect_emboss.jpg";
            this.EffectName = "Emboss";
            this.hasOptions = false;
        }

        public override int[] processFrame(int[] img)
        {
            conv3x3(img, kernel, 1, 127);
            this.imageBuffer.CopyTo(img, 0);
            return img;
        }
    }
}
