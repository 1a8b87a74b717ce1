using System.Windows.Media.Imaging;
using System.Windows.Controls;

namespace CameraFX
{
    /// <summary>
    /// Interface for Effects
    /// </summary>
    public partial class EffectBasic
    {
        /// <summary>
        /// Cleared by the offset filters right after they rebuild the offset buffer; setting it
        /// makes the next filtered frame call updateOffsetBuffer again.
        /// </summary>
        protected bool bResetOffsetBuffer = true; // set this flag if you adjuested for example an slider which changes the look of the effect (e.g. Moire degree slider)
        
        /// <summary>
        /// variables
        /// </summary>
        protected bool hasAlphaMap;
        /// <summary>
        /// All three buffers are sized from width and height in setDimension and stay null until it
        /// runs, so no frame may be processed before that call.
        /// </summary>
        protected int[] imageBuffer;
        protected byte[] alphaBuffer;
        /// <summary>
        /// Holds two shorts per pixel, x then y, so pixel i owns entries 2*i and 2*i+1.
        /// </summary>
        protected short[] offsetBuffer;
        
        protected WriteableBitmap alphaMap;
        protected bool optionsVisible;

        /// <summary>
        /// Properties
        /// </summary>
        public string ImageName { get; set; }
        public string EffectName { get; set; }
        public int width { get; set; }
        public int height { get; set; }
        public bool hasOptions { get; set; }

        /// <summary>
        /// Constructor and Destructor
        /// </summary>
        public EffectBasic()
        {
            this.ImageName = "/images/effect_none.jpg";
            this.EffectName = "No effect";
            this.hasOptions = false;
        }
        ~EffectBasic()
        {
            // Only drops the references; a subclass that overrides cleanBuffers also runs here
            // during finalization.
            this.cleanBuffers();
        }

        /// <summary>
        /// clean up dynamically charged buffers and frees memory
        /// </summary>
        public virtual void cleanBuffers()
        {
            imageBuffer = null;
            alphaBuffer = null;
            offsetBuffer = null;
            brightnessBuffer = null;
            redBuffer = null;
            greenBuffer = null;
            blueBuffer = null;

            alphaMap = null;
            hasAlphaMap = false;
        }

        /// <summary>
        /// constructs buffers in memory
        /// </summary>
        /// <param name="w"></param>
        /// <param name="h"></param>
        public virtual void setDimension(int w, int h)
        {
            width = w;
            height = h;

            // Example: a 640x480 frame gives 307200 ints and alpha bytes and 614400 shorts for
            // offsets.
            imageBuffer = new int[w * h];
            alphaBuffer = new byte[w * h];
            offsetBuffer = new short[w * h * 2];

            numPixels = w * h;
            numBytes = numPixels * 4;
            brightnessBuffer = new byte[numPixels];
            redBuffer = new short[numPixels];
            greenBuffer = new short[numPixels];
            blueBuffer = new short[numPixels];

            // Re-applies the stored mask at the new size, because alphaBuffer has just been
            // replaced by a zeroed array.
            setAlphaFrame(alphaMap);
            // Offsets computed for the old size would index out of range or be misplaced, so they
            // are rebuilt on the next frame.
            bResetOffsetBuffer = true;
        }

        /// <summary>
        /// overwrite this method to create your buffer
        /// </summary>
        protected virtual void updateOffsetBuffer()
        {
        }

        /// <summary>
        /// overwrite this method to add your effect options (e.g. UI Element, Slider ...)
        /// called when effect is choosen
        /// </summary>
        /// <param name="root"></param>
        public virtual void showOptions(Grid root)
        {
            if (this.optionsVisible) return;

            optionsVisible = true;
        }

        /// <summary>
        /// overwrite this method to remove all additional options
        /// called when another effect is choosen
        /// </summary>
        /// <param name="root"></param>
        public virtual void hideOptions(Grid root)
        {
            if (!this.optionsVisible) return;

            optionsVisible = false;
        }

        /// <summary>
        /// overwrite this method to change the alpha map method
        /// <para>read the 8 bit alphaBuffer for transparency handling</para>
        /// </summary>
        /// <param name="alphamap"></param>
        public virtual void setAlphaFrame(WriteableBitmap alphamap)
        {
            if (alphamap != null)
            {
                // The clone is kept so setDimension can rescale the mask later, even after the
                // caller changes its own bitmap.
                this.alphaMap = alphamap.Clone();

                // Nearest-neighbour scaling to the frame size makes every mask pixel line up one
                // to one with a frame pixel index.
                WriteableBitmap img = this.alphaMap.Resize(this.width, this.height, WriteableBitmapExtensions.Interpolation.NearestNeighbor);

                // use only the red channel => create gray image
                for (int p = 0; p < img.Pixels.Length; p++)
                {
                    // Mask pixels are read as gray, so red alone gives the weight 0 to 255.
                    alphaBuffer[p] = (byte)((img.Pixels[p] & 0x00FF0000) >> 16);
                }
            }
            else
            {
                this.alphaMap = null;
            }

            // A null mask turns the masking off and forgets the stored mask, so setDimension does
            // not bring it back.
            hasAlphaMap = (alphamap != null);
        }

        /// <summary>
        /// Applies a offset to the image using the buffer calculated in updateOffsetBuffer()
        /// <para>You can use this for example for distorsion - or whirl effects</para>
        /// <para>For creating an effect which applies a absolute distortion need to overwrite updateOffsetBuffer correctly</para>
        /// </summary>
        /// <param name="img">pixel data array</param>
        public void applyAbsoluteOffsetFilter(int[] img)
        {
            // The offset table is built lazily on the first frame after a size or setting change,
            // not on every frame.
            if (this.bResetOffsetBuffer)
            {
                this.updateOffsetBuffer();
                this.bResetOffsetBuffer = false;
            }

            int rowLength = width; // this.height is so weird because of the frame rotation!

            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < rowLength; x++)
                {
                    int i = y * rowLength + x;
                    // Equals 2*i, the pair of offset entries for this pixel.
                    int k = y * width * 2 + x * 2;

                    // In this absolute mode the pair is a source coordinate, not a shift.
                    int dx = offsetBuffer[k];
                    int dy = offsetBuffer[k + 1];

                    // double buffered!
                    if (dy >= 0 && dy < height && dx >= 0 && dx < rowLength)
                    {
                        // Reads from img and writes to imageBuffer, so no output pixel overwrites
                        // a source another pixel still needs.
                        imageBuffer[i] = img[dy * rowLength + dx];
                    }
                    else
                    {
                        imageBuffer[i] = img[i];
                    }

                    if (hasAlphaMap)
                    {
                        int a = alphaBuffer[i];
                        // alphaBuffer holds bytes, so this test always passes.
                        if (a < 256)
                        {
                            // premultiply With AlphaMap
                            int col = imageBuffer[i];

                            // An arithmetic shift can give a negative value for opaque pixels; the
                            // later & 0xff brings it back to 0 to 255.
                            int A = col >> 24;
                            int R = (col & 0x00FF0000) >> 16;
                            int G = (col & 0x0000FF00) >> 8;
                            int B = (col & 0x000000FF);

                            // fake Premultiplixation
                            R = (R * a) >> 8;
                            G = (G * a) >> 8;
                            B = (B * a) >> 8;

                            imageBuffer[i] = ((A & 0xff) << 24) |
                                    ((R & 0xff) << 16) |
                                    ((G & 0xff) << 8) |
                                     (B & 0xff);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// experimental - don't use it yet! 
        /// </summary>
        /// <param name="img"></param>
        public void applyRelativeOffsetFilter(int[] img)
        {
            if (this.bResetOffsetBuffer)
            {
                this.updateOffsetBuffer();
                this.bResetOffsetBuffer = false;
            }

            // Same layout as the absolute filter, but here each pair is a shift added to the
            // pixel's own x and y.
            int rowLength = width; // this.height is so weird because of the frame rotation!

            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < rowLength; x++)
                {
                    int i = y * rowLength + x;
                    int k = y * width * 2 + x * 2;

                    int dx = offsetBuffer[k];
                    int dy = offsetBuffer[k + 1];

                    // double buffered!
                    if (y + dy >= 0 && y + dy < height && x + dx >= 0 && x + dx < rowLength)
                    {
                        imageBuffer[i] = img[(y + dy) * rowLength + (x + dx)];
                    }
                    else
                    {
                        imageBuffer[i] = img[i];
                    }

                    if (hasAlphaMap)
                    {
                        int a = alphaBuffer[i];
                        if (a < 256)
                        {
                            // premultiply With AlphaMap
                            int col = imageBuffer[i];

                            int A = col >> 24;
                            int R = (col & 0x00FF0000) >> 16;
                            int G = (col & 0x0000FF00) >> 8;
                            int B = (col & 0x000000FF);

                            // fake Premultiplixation
                            R = (R * a) >> 8;
                            G = (G * a) >> 8;
                            B = (B * a) >> 8;

                            imageBuffer[i] = ((A & 0xff) << 24) |
                                    ((R & 0xff) << 16) |
                                    ((G & 0xff) << 8) |
                                     (B & 0xff);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Applies a 3x3 convolution to the image
        /// <para>Convolution: http://de.wikipedia.org/wiki/Faltung_%28Bildverarbeitung%29</para>
        /// </summary>
        /// <param name="img">pixel data array</param>
        /// <param name="kernel">has to be a multiple of 9</param>
        /// <param name="factor"></param>
        /// <param name="offset"></param>
        public void conv3x3(int[] img, int[] kernel, int factor, int offset)
        {
            int x, y;
            int i1, i2, i3;

            int[] R = new int[9];          // 3x3 pixel area
            int[] G = new int[9];          // 3x3 pixel area
            int[] B = new int[9];          // 3x3 pixel area

            // The one-pixel border is skipped so all nine neighbours stay inside img; border
            // pixels in imageBuffer keep whatever they held before.
            for (y = 1; y < height - 1; y++)
            {
                for (x = 1; x < width - 1; x++)
                {
                    // Flat indices of the pixel directly above, at, and below the centre; the -1
                    // and +1 reads give the left and right columns.
                    i1 = (y - 1) * width + x;
                    i2 = (y) * width + x;
                    i3 = (y + 1) * width + x;

                    int col;

                    col = img[i1 - 1];
                    R[0] = (col & 0x00FF0000) >> 16;
                    G[0] = (col & 0x0000FF00) >> 8;
                    B[0] = (col & 0x000000FF);

                    col = img[i1];
                    R[1] = (col & 0x00FF0000) >> 16;
                    G[1] = (col & 0x0000FF00) >> 8;
                    B[1] = (col & 0x000000FF);

                    col = img[i1 + 1];
                    R[2] = (col & 0x00FF0000) >> 16;
                    G[2] = (col & 0x0000FF00) >> 8;
                    B[2] = (col & 0x000000FF);

                    col = img[i2 - 1];
                    R[3] = (col & 0x00FF0000) >> 16;
                    G[3] = (col & 0x0000FF00) >> 8;
                    B[3] = (col & 0x000000FF);

                    col = img[i2];
                    R[4] = (col & 0x00FF0000) >> 16;
                    G[4] = (col & 0x0000FF00) >> 8;
                    B[4] = (col & 0x000000FF);

                    col = img[i2 + 1];
                    R[5] = (col & 0x00FF0000) >> 16;
                    G[5] = (col & 0x0000FF00) >> 8;
                    B[5] = (col & 0x000000FF);

                    col = img[i3 - 1];
                    R[6] = (col & 0x00FF0000) >> 16;
                    G[6] = (col & 0x0000FF00) >> 8;
                    B[6] = (col & 0x000000FF);

                    col = img[i3];
                    R[7] = (col & 0x00FF0000) >> 16;
                    G[7] = (col & 0x0000FF00) >> 8;
                    B[7] = (col & 0x000000FF);

                    col = img[i3 + 1];
                    R[8] = (col & 0x00FF0000) >> 16;
                    G[8] = (col & 0x0000FF00) >> 8;
                    B[8] = (col & 0x000000FF);

                    // Kernel entries follow the same row-major order as the R, G, B arrays,
                    // top-left first; factor must not be zero.
                    int red = (R[0] * kernel[0] + R[1] * kernel[1] + R[2] * kernel[2] +
                               R[3] * kernel[3] + R[4] * kernel[4] + R[5] * kernel[5] +
                               R[6] * kernel[6] + R[7] * kernel[7] + R[8] * kernel[8]) / factor + offset;
                    // Clamping keeps sharpening or edge kernels with negative weights from
                    // wrapping into the neighbouring channels.
                    if (red < 0) red = 0;
                    if (red > 255) red = 255;

                    int green = (G[0] * kernel[0] + G[1] * kernel[1] + G[2] * kernel[2] +
                               G[3] * kernel[3] + G[4] * kernel[4] + G[5] * kernel[5] +
                               G[6] * kernel[6] + G[7] * kernel[7] + G[8] * kernel[8]) / factor + offset;
                    if (green < 0) green = 0;
                    if (green > 255) green = 255;

                    int blue = (B[0] * kernel[0] + B[1] * kernel[1] + B[2] * kernel[2] +
                               B[3] * kernel[3] + B[4] * kernel[4] + B[5] * kernel[5] +
                               B[6] * kernel[6] + B[7] * kernel[7] + B[8] * kernel[8]) / factor + offset;
                    if (blue < 0) blue = 0;
                    if (blue > 255) blue = 255;

                    if (hasAlphaMap)
                    {
                        int a = alphaBuffer[i2];
                        if (a < 256)
                        {
                            red = ((red * a) >> 8);
                            green = ((green * a) >> 8);
                            blue = ((blue * a) >> 8);
                        }
                    }

                    // The result is written fully opaque no matter the source alpha, and stored in
                    // imageBuffer, not in img.
                    imageBuffer[i2] = unchecked((int)(0xFF000000 |
                           (red & 0xff) << 16 | (green & 0xff) << 8 | (blue & 0xff)));
                }
            }
        }

        /// <summary>
        /// overwrite this method for implementing the effect
        /// </summary>
        /// <param name="img">pixel data array</param>
        /// <returns>same pixel data array with the effect applied</returns>
        public virtual int[] processFrame(int[] img)
        {
            // With no mask the frame is passed through untouched.
            if (hasAlphaMap)
            {
                int alpha, red, green, blue;
                int a, col;

                // Walks img's own length, so img must be no longer than the width*height
                // alphaBuffer.
                for (int p = 0; p < img.Length; p++)
                {
                    a = alphaBuffer[p];

                    if (a < 256)
                    {
                        // premultiply With AlphaMap
                        col = img[p];

                        alpha = col >> 24;
                        red = (col & 0x00FF0000) >> 16;
                        green = (col & 0x0000FF00) >> 8;
                        blue = (col & 0x000000FF);

                        // fake Premultiplixation
                        red = (red * a) >> 8;
                        green = (green * a) >> 8;
                        blue = (blue * a) >> 8;

                        // Changes img in place; the return value is the same array.
                        img[p] = ((alpha & 0xff) << 24) |
                                ((red & 0xff) << 16) |
                                ((green & 0xff) << 8) |
                                 (blue & 0xff);
                    }
                }
            }

            return img;
        }
    }
}
