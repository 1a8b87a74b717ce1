using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Microsoft.Xna.Framework;
using Microsoft.Phone;
using Microsoft.Devices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input.Touch;
using Microsoft.Xna.Framework.Media;
using System.Windows.Controls.Primitives;

namespace CameraFX
{
    /// <summary>
    /// Shared buffers and helpers for effects. Every buffer is sized for a fixed 240x120 frame, and
    /// frames passed in must use that row-major layout.
    /// </summary>
    public class EffectBasic
    {
        //the internal width and height of the buffers (not neccesarily the same width/height of the image)
        public int width;
        public int height;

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

        public DialogEffectBaseControl optionsDialog;
        public bool optionsVisible;

        public bool hasOptions = false;

        //a unique identifier for the name of the effect
        public string EffectName { get; set; }
        public string ImageName { get; set; }

        public WriteableBitmap PreviewImageSource { get; set; }

        /// <summary>
        /// Output of the offset filters. It is kept apart from the source frame so that pixels are
        /// not read after being overwritten.
        /// </summary>
        protected int[] imageBuffer;

        //a buffer with offset values that some filters use to alter the pixels
        //this is the absolute offset buffer with x/y values stored directly in this buffer
        protected short[]  offsetBuffer;
        
        public EffectBasic()
        {
            //the dimensions of the buffers
            width = 240;
            height = 120;

            optionsVisible = false;

            numPixels = width * height;
            // Four bytes per ARGB pixel: 240*120 = 28800 pixels, which is 115200 bytes.
            numBytes = numPixels * 4;

            PreviewImageSource = new WriteableBitmap(width, height);

            imageBuffer  = new int[numPixels];

            brightnessBuffer = new byte[numPixels];
            redBuffer = new short[numPixels];
            greenBuffer = new short[numPixels];
            blueBuffer = new short[numPixels];
            
            // Two shorts per pixel, stored as consecutive pairs: 57600 entries for 240x120.
            offsetBuffer = new short[numPixels * 2];
        }

        public virtual void showOptions(System.Windows.Controls.Grid root)
        { 
            //nothing here
        }

        public virtual void hideOptions(System.Windows.Controls.Grid root)
        {
            //nothing here
        }

        //returns the introduction message of this effect to explain how it works
        public virtual string getInfoMessage()
        {
            return "No information about this effect.";
        }

        //the actual effect function that should be overwritten by the inherited class
        //it manipulates the contents of the img input with the effect on it
        public virtual int[] processFrame(int[] img)
        {
            return img;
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
            int _width4 = _width * 4;

            int _height = height;
            int px = 0;

            for (y = 0; y < _height; y++)
            {
                for (x = 0; x < _width2; x = x + 2)
                {
                    pos = (y * _width4) + x;
                    ty = offsetBuffer[pos];
                    tx = offsetBuffer[pos + 1];

                    // A pair that points outside the frame is drawn as 0, which is black with zero
                    // alpha.
                    if (tx < _width && ty < _height && tx >= 0 && ty >= 0)
                    {
                        UInt32 c = 0xFF000000;
                        c |= (UInt32)((UInt32)redBuffer[ty * _width + tx] << 16);
                        c |= (UInt32)((UInt32)greenBuffer[ty * _width + tx] << 8);
                        c |= (UInt32)((UInt32)blueBuffer[ty * _width + tx] << 0);
                        buffer[px++] = (int)c;
                    }
                    else
                    {
                        buffer[px++] = 0;
                    }
                }
            }
        }

        //generate the offset buffer
        virtual protected void updateOffsetBuffer()
        {


            // Every pair becomes (0,0), so an absolute filter using this table fills the frame
            // with the top-left source pixel.
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int i = y * (width * 2) + (x * 2);
                    offsetBuffer[i] = 0;
                    offsetBuffer[i + 1] = 0;
                }
            }
        }

        //apply the offset buffer, so the pixels are moving with that offset
        virtual protected void applyRelativeOffsetFilter(int[] src)
        {
            int pos;
            int x, y;

            short tx;
            short ty;

            // Fills the channel buffers read below. It must run before the loop, or the loop would
            // use the previous frame's colors.
            colorize_brightness(src);

            int _width = width;
            int _width2 = _width * 2;

            int _height = height;

            for (y = 0; y < _height; y++)
            {
                for (x = 0; x < _width2; x = x + 2)
                {
                    pos = (y * _width2) + x;
                    // The pair at pos is read as row first, then column.
                    ty = offsetBuffer[pos];
                    tx = offsetBuffer[pos + 1];

                    if (tx < _width && ty < _height && tx >= 0 && ty >= 0)
                    {
                        int cpy = ty * _width + tx;
                        short r = redBuffer[cpy];
                        short g = greenBuffer[cpy];
                        short b = blueBuffer[cpy];

                        // Masking keeps each channel to 8 bits and alpha is forced to opaque. For
                        // example, r=200, g=100, b=50 gives 0xFFC86432.
                        int c = (int)(0xFF000000 | ((int)(r & 0xFF) << 16) | ((int)(g & 0xFF) << 8) | ((int)b & 0xFF));

                        imageBuffer[y * _width + (x / 2)] = c;
                    }
                    else
                    {
                        // An out-of-range target becomes 0, which is transparent black rather than
                        // opaque black.
                        imageBuffer[y * _width + (x / 2)] = 0;
                    }
                }
            }
        }

        //apply the offset buffer, so the pixels are moving with that offset
        virtual protected void applyAbsoluteOffsetFilter(int[] src)
        {
            int pos;
            int x, y;

            short tx;
            short ty;

            // Called for its side effect of refreshing brightnessBuffer and the channel buffers.
            // The copy below reads src directly and keeps its alpha.
            colorize_brightness(src);

            int _width = width;
            int _width2 = _width * 2;

            int _height = height;

            for (y = 0; y < _height; y++)
            {
                for (x = 0; x < _width2; x = x + 2)
                {
                    pos = (y * _width2) + x;
                    ty = offsetBuffer[pos];
                    tx = offsetBuffer[pos + 1];

                    if (tx < _width && ty < _height && tx >= 0 && ty >= 0)
                    {
                        int c = src[((int)ty) * _width + ((int)tx)];
                        imageBuffer[y * _width + x / 2] = c;
                    }
                    else
                    {
                        imageBuffer[y * _width + x / 2] = 0;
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
