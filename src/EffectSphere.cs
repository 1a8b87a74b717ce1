/*
 * Builds a fisheye lookup table that stores an absolute source x,y in offsetBuffer for every
 * pixel. processFrame passes the frame to the base class's absolute offset filter and copies
 * imageBuffer back into it. Each source point lies in the same direction from the frame centre as
 * its pixel. Its distance is the pixel's distance squared over the larger half-size.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;

namespace CameraFX
{
    /**
     * Effect: Fisheye
     */
    public class EffectSphere : EffectBasic
    {
        public EffectSphere()
        {
            this.ImageName = "/images/effect_sphere.jpg";
            this.EffectName = "Fisheye";
            this.hasOptions = false;
        }

        protected override void updateOffsetBuffer()
        {
            int w = this.width;
            int h = this.height;
            double angle, radius, xPos, yPos;
            int halfWidth = w / 2;
            int halfHeight = h / 2;
            int index;
            int k, l;
            int lineLength = w * 2;
            for (k = 0; k < h; k++)
            {
                for (l = 0; l < lineLength; l += 2)
                {
                    index = k * lineLength + l;

                    int absi = l / 2;

                    int i = absi - halfWidth;
                    int j = k - halfHeight;

                    // For the centre pixel Atan2(0,0) is 0 and the radius is 0, so it maps to the
                    // centre itself.
                    angle = Math.Atan2(j, i);
                    radius = Math.Sqrt(i * i + j * j);
                    // Dividing the squared radius by the larger half-size pulls near points inward
                    // and pushes far ones out: for 640x480 the divisor is 320, so radius 160 maps
                    // to 80 and radius 320 stays 320.
                    double rFinal = (radius * radius) / Math.Max(halfWidth, halfHeight);
                    double cosValue = Math.Cos(angle);
                    xPos = halfWidth + rFinal * cosValue;
                    // A source outside the frame, or on column 0, stores 0 for both coordinates;
                    // the y test repeats the x test so that a valid y does not overwrite that
                    // pair.
                    if (xPos > 0 && xPos < w)
                    {
                        // The cast truncates toward zero, picking the pixel whose cell holds the
                        // point.
                        this.offsetBuffer[index] = (short)xPos;//x
                    }
                    else
                    {
                        this.offsetBuffer[index] = 0;
                        this.offsetBuffer[index + 1] = 0;
                    }

                    double sinValue = Math.Sin(angle);
                    yPos = halfHeight + rFinal * sinValue;
                    // The same rule holds for y: a source outside the frame or on row 0 also
                    // stores 0,0.
                    if (yPos > 0 && yPos < h && xPos > 0 && xPos < w)
                    {
                        this.offsetBuffer[index + 1] = (short)yPos;//y
                    }
                    else
                    {
                        this.offsetBuffer[index] = 0;
                        this.offsetBuffer[index + 1] = 0;
                    }
                }
            }
        }

        public override int[] processFrame(int[] img)
        {
            applyAbsoluteOffsetFilter(img);
            this.imageBuffer.CopyTo(img, 0);
            return img;
        }
    }
}
