// Stand-in for the phone's runtime: Silverlight's System.Windows.Media and .Media.Imaging, the
// phone's JPEG extensions and WriteableBitmapEx's Clone/Resize (that package is not served for
// net10.0). Bitmaps keep ARGB pixels; JPEG and PNG work is handed to StbImageSharp/StbImageWriteSharp.
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Controls;
using StbImageSharp;
using StbImageWriteSharp;

namespace System.Windows.Media
{
    public enum Stretch { None, Fill, Uniform, UniformToFill }

    public struct Color
    {
        public byte A { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }
        public static Color FromArgb(byte a, byte r, byte g, byte b) => new Color { A = a, R = r, G = g, B = b };
    }

    public static class Colors
    {
        public static Color Black => Color.FromArgb(255, 0, 0, 0);
        public static Color White => Color.FromArgb(255, 255, 255, 255);
        public static Color Transparent => Color.FromArgb(0, 255, 255, 255);
    }

    public class Brush : DependencyObject { }

    public class SolidColorBrush : Brush
    {
        public SolidColorBrush() { }
        public SolidColorBrush(Color color) { Color = color; }
        public Color Color { get; set; }
    }

    /// <summary>Shows a camera's preview; Microsoft.Devices sets the camera on it.</summary>
    public class VideoBrush : Brush { }

    public class FontFamily
    {
        public FontFamily(string source) { Source = source; }
        public string Source { get; }
    }

    public class Transform { }

    public class ImageSource : DependencyObject { }

    public static class VisualTreeHelper
    {
        /// <summary>
        /// Only a Panel's children or a UserControl's or ContentControl's element content count as
        /// children; Silverlight's tree also holds the parts of each control's template, so there a
        /// ContentControl's child is its template root, not its content.
        /// </summary>
        static IList<UIElement> Children(DependencyObject reference)
        {
            switch (reference)
            {
                case Panel p: return p.Children;
                case UserControl u when u.Content != null: return new[] { u.Content };
                case ContentControl c when c.Content is UIElement e: return new[] { e };
                default: return new UIElement[0];
            }
        }

        public static int GetChildrenCount(DependencyObject reference) => Children(reference).Count;
        public static DependencyObject GetChild(DependencyObject reference, int childIndex) => Children(reference)[childIndex];
    }
}

namespace System.Windows.Media.Imaging
{
    public enum BitmapCreateOptions { None, DelayCreation, IgnoreImageCache, BackgroundCreation }

    public class BitmapSource : ImageSource
    {
        internal int[] pixels = new int[0];
        public int PixelWidth { get; internal set; }
        public int PixelHeight { get; internal set; }

        internal void SetPixels(int width, int height, int[] argb)
        {
            PixelWidth = width;
            PixelHeight = height;
            pixels = argb;
        }
    }

    /// <summary>With a relative UriSource it loads the file from the app's folder and raises ImageOpened or ImageFailed.</summary>
    public class BitmapImage : BitmapSource
    {
        Uri uriSource;

        /// <summary>
        /// CreateOptions is kept but has no effect: the file is read and decoded in a dispatcher
        /// callback on every set of UriSource, whereas Silverlight's DelayCreation and
        /// BackgroundCreation change when decoding happens.
        /// </summary>
        public BitmapCreateOptions CreateOptions { get; set; }
        public event EventHandler<RoutedEventArgs> ImageOpened;
        public event EventHandler<RoutedEventArgs> ImageFailed;

        public Uri UriSource
        {
            get => uriSource;
            set
            {
                uriSource = value;
                Dispatcher.BeginInvoke(() =>
                {
                    try
                    {
                        string folder = Path.GetDirectoryName(Application.Current.GetType().Assembly.Location);
                        using (var file = File.OpenRead(Path.Combine(folder, value.OriginalString.TrimStart('/'))))
                            Codec.Decode(file, this);
                    }
                    catch (Exception)
                    {
                        ImageFailed?.Invoke(this, new RoutedEventArgs());
                        return;
                    }
                    ImageOpened?.Invoke(this, new RoutedEventArgs());
                });
            }
        }
    }

    public class WriteableBitmap : BitmapSource
    {
        public WriteableBitmap(int pixelWidth, int pixelHeight) { SetPixels(pixelWidth, pixelHeight, new int[pixelWidth * pixelHeight]); }
        public WriteableBitmap(BitmapSource source) { SetPixels(source.PixelWidth, source.PixelHeight, (int[])source.pixels.Clone()); }

        public int[] Pixels => pixels;
        /// <summary>
        /// Invalidate and Render do nothing here: nothing is redrawn, and Render leaves the pixels
        /// unchanged instead of drawing the element into the bitmap.
        /// </summary>
        public void Invalidate() { }
        public void Render(UIElement element, Transform transform) { }
    }

    /// <summary>The phone's JPEG extensions (Microsoft.Phone).</summary>
    public static class Extensions
    {
        /// <summary>Decodes the JPEG; the bitmap takes the picture's size.</summary>
        public static void LoadJpeg(this WriteableBitmap bitmap, Stream source) => Codec.Decode(source, bitmap);

        public static void SaveJpeg(this WriteableBitmap bitmap, Stream targetStream, int targetWidth, int targetHeight, int orientation, int quality)
        {
            var b = bitmap.PixelWidth == targetWidth && bitmap.PixelHeight == targetHeight ? bitmap
                : bitmap.Resize(targetWidth, targetHeight, WriteableBitmapExtensions.Interpolation.NearestNeighbor);
            Codec.EncodeJpeg(b.Pixels, b.PixelWidth, b.PixelHeight, targetStream, quality);
        }
    }

    /// <summary>WriteableBitmapEx's Clone and Resize.</summary>
    public static class WriteableBitmapExtensions
    {
        public enum Interpolation { NearestNeighbor, Bilinear }

        public static WriteableBitmap Clone(this WriteableBitmap bmp) => new WriteableBitmap(bmp);

        /// <summary>
        /// The interpolation argument is ignored and every resize is nearest-neighbour, whereas
        /// WriteableBitmapEx blends neighbouring pixels for Bilinear.
        /// </summary>
        public static WriteableBitmap Resize(this WriteableBitmap bmp, int width, int height, Interpolation interpolation)
        {
            var result = new WriteableBitmap(width, height);
            Codec.Scale(bmp.Pixels, bmp.PixelWidth, bmp.PixelHeight, result.Pixels, width, height);
            return result;
        }
    }

    /// <summary>ARGB pixels to and from JPEG/PNG, through the Stb packages; shared with the camera stand-in.</summary>
    public static class Codec
    {
        public static void Decode(Stream source, BitmapSource target)
        {
            var image = ImageResult.FromStream(source, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            var argb = new int[image.Width * image.Height];
            byte[] d = image.Data;
            for (int i = 0; i < argb.Length; i++)
            {
                argb[i] = d[4 * i + 3] << 24 | d[4 * i] << 16 | d[4 * i + 1] << 8 | d[4 * i + 2];
            }
            target.SetPixels(image.Width, image.Height, argb);
        }

        static byte[] Rgba(int[] argb)
        {
            var d = new byte[argb.Length * 4];
            for (int i = 0; i < argb.Length; i++)
            {
                d[4 * i] = (byte)(argb[i] >> 16);
                d[4 * i + 1] = (byte)(argb[i] >> 8);
                d[4 * i + 2] = (byte)argb[i];
                d[4 * i + 3] = (byte)(argb[i] >> 24);
            }
            return d;
        }

        public static void EncodeJpeg(int[] argb, int width, int height, Stream target, int quality) =>
            new ImageWriter().WriteJpg(Rgba(argb), width, height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, target, quality);

        public static void EncodePng(int[] argb, int width, int height, Stream target) =>
            new ImageWriter().WritePng(Rgba(argb), width, height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, target);

        /// <summary>Nearest-neighbour scaling.</summary>
        public static void Scale(int[] source, int sourceWidth, int sourceHeight, int[] target, int width, int height)
        {
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    target[y * width + x] = source[(y * sourceHeight / height) * sourceWidth + x * sourceWidth / width];
        }
    }
}
