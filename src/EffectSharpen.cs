/*
 * Sharpens each frame with a 3x3 convolution, a centre weight of 11 against four -2 neighbours so
 * the weights sum to 3, then copies the result from imageBuffer back over the input.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;
using System.IO.IsolatedStorage;

namespace CameraFX
{
    public class EffectSharpen : EffectBasic
    {
        private int[] kernel = { 0, -2, 0, -2, 11, -2, 0, -2, 0 };

        public EffectSharpen()
        {
            ImageName = "/images/effect_sharpen.jpg";
            EffectName = "Sharpen (Conv.)";
            hasOptions = false;
        }

        public override int[] processFrame(int[] img)
        {
            conv3x3(img, kernel, 3, 0);
            imageBuffer.CopyTo(img, 0);
            return img;
        }
    }
}
