using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Microsoft.Devices;
using Microsoft.Xna.Framework.Media;

namespace CameraFX
{
    /// <summary>
    /// Shared buffers and helpers for effects. setDimension sizes every buffer for the frame, and
    /// frames passed in must use that row-major layout.
    /// </summary>
    public partial class EffectBasic
    {
        public int numPixels;
        public int numBytes;
        
        //buffer for all effects to calculate the brightness values
        public byte[] brightnessBuffer;
        /// <summary>
        /// Channels are stored as shorts but only hold 0..255, as written by colorize_brightness.
        /// </summary>
        protected short[]  redBuffer;
        protected short[]  greenBuffer;
        protected short[]  blueBuffer;

        public WriteableBitmap PreviewImageSource { get; set; }

        //returns the introduction message of this effect to explain how it works
        public virtual string getInfoMessage()
        {
            return "No information about this effect.";
        }

        //draw the offset buffer to the screen
        public virtual void drawOffsetBuffer(ref int[] buffer)
        {
            int pos;
            int x, y;

            short tx;
            short ty;

            int _width = width;
            int _width2 = _width * 2;

            int _height = height;
            int px = 0;

            for (y = 0; y < _height; y++)
            {
                for (x = 0; x < _width2; x = x + 2)
                {
                    pos = (y * _width2) + x;
                    tx = offsetBuffer[pos];
                    ty = offsetBuffer[pos + 1];

                    // A pair that points outside the frame is drawn as 0, which is black with zero
                    // alpha.
                    if (tx < _width && ty < _height && tx >= 0 && ty >= 0)
                    {
                        UInt32 c = 0xFF000000;
                        c |= (UInt32)redBuffer[ty * _width + tx] << 16;
                        c |= (UInt32)greenBuffer[ty * _width + tx] << 8;
                        c |= (UInt32)blueBuffer[ty * _width + tx] << 0;
                        buffer[px++] = (int)c;
                    }
                    else
                    {
                        buffer[px++] = 0;
                    }
                }
            }
        }

        //calculate the brightness values of an image
        virtual protected void colorize_brightness(int[] src)
        {
            byte r, g, b;
            byte gray;

            int _width = width;
            int _height = height;
            
            for (int y = 0; y < _height; y++)
            {
                for (int x = 0; x < _width; x++)
                {
                    int _v = src[y * _width + x];
                    // The byte casts keep only the low 8 bits of each channel and drop alpha.
                    r = (byte)(_v >> 16);
                    g = (byte)(_v >> 8);
                    b = (byte)(_v);

                    // Integer mean of the three channels. The sum is at most 765, so the result
                    // fits a byte. For example, (255+0+128)/3 = 127.
                    gray = (byte)((r + g + b) / 3);

                    brightnessBuffer[y * _width + x] = gray;
                    redBuffer[y * _width + x] = r;
                    greenBuffer[y * _width + x] = g;
                    blueBuffer[y * _width + x] = b;
                }
            }
        }
    }
}
