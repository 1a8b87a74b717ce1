/*
 * Tints each camera frame sepia in place. Every pixel's red, green and blue are reduced to one
 * weighted luminance, then red and green are lifted above it by amounts tied to depth, and the
 * alpha byte passes through unchanged. The constructor loads depth from application settings. The
 * options slider, which showOptions and hideOptions add to and remove from the host grid, rewrites
 * and saves depth on every change, so the next processed frame uses the new value.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using System.IO.IsolatedStorage;

namespace CameraFX
{
    public class EffectSepia : EffectBasic
    {
        /// <summary>
        /// Strength of the tint, 0 to 100 from the slider; the constructor replaces this default
        /// with the saved value when one exists.
        /// </summary>
        public byte depth = 10;

        private System.Windows.Controls.TextBlock ui_text;
        private System.Windows.Controls.Slider ui_slider;

        public EffectSepia()
        {
            ImageName = "/images/effect_sepia.jpg";
            EffectName = "Sepia";
            hasOptions = true;

            IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;
            if (settings.Contains("sepia_depth"))
            {
                // This is an unboxing cast, so it succeeds only when the stored object is a boxed
                // byte.
                depth = (byte)settings["sepia_depth"];
            }
            else
            {
                depth = 10;
            }
        }

        public override void showOptions(Grid root)
        {
            // Returning early on a second call keeps the grid from getting a duplicate label and
            // slider.
            if (optionsVisible)
                return;
            optionsVisible = true;
            ui_text = new System.Windows.Controls.TextBlock();
            ui_text.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            ui_text.VerticalAlignment = System.Windows.VerticalAlignment.Top;
            ui_text.Margin = new Thickness(68, 208, 0, 0);
            ui_text.Height = 30;
            ui_text.Text = "Depth:";
            ui_text.Foreground = new SolidColorBrush(Colors.White);
            Grid.SetRow(ui_text, 1);
            root.Children.Add(ui_text);

            ui_slider = new System.Windows.Controls.Slider();
            ui_slider.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            ui_slider.VerticalAlignment = System.Windows.VerticalAlignment.Top;
            ui_slider.Margin = new Thickness(68, 244, 0, 0);
            ui_slider.Height = 84;
            ui_slider.Width = 460;
            ui_slider.LargeChange = 1;
            ui_slider.SmallChange = 1;
            ui_slider.Minimum = 0;
            ui_slider.Maximum = 100;
            ui_slider.Value = depth;
            ui_slider.ValueChanged += new RoutedPropertyChangedEventHandler<double>(ui_slider_ValueChanged);
            ui_slider.Background = new SolidColorBrush(Colors.Black);
            Grid.SetRow(ui_slider, 1);
            root.Children.Add(ui_slider);
        }


        public override void hideOptions(Grid root)
        {
            if (!optionsVisible)
                return;
            optionsVisible = false;
            root.Children.Remove(ui_text);
            ui_text = null;
            root.Children.Remove(ui_slider);
            ui_slider = null;
        }

        private void ui_slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Fractional slider positions are truncated, and the setting is saved on every move
            // rather than on release.
            depth = (byte)ui_slider.Value;

            IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;
            MainPage.saveValueToIsolatedStore(settings, "sepia_depth", depth);
            settings.Save();
        }

        public override int[] processFrame(int[] img)
        {
            int r, g, b, ai, p, alpha;
            int rgbr = 76, rgbg = 149, rgbb = 29;
            // d1 is depth scaled by 256 and d2 is twice that, matching the 256-scaled gray below,
            // so after the final shift red sits 2*depth and green sits depth above the luminance.
            int d1 = depth << 8;
            int d2 = (d1 * 512) >> 8;

            for (int i = 0; i < img.Length; i++)
            {
                p = img[i];
                ai = (p >> 24);
                r = (p & 0xFF0000) >> 16;
                g = (p & 0xFF00) >> 8;
                b = (p & 0xFF);

                r <<= 8;
                g <<= 8;
                b <<= 8;

                // The weights 76, 149 and 29 sum to 254, so gray is roughly luminance times 256.
                // Example with depth 10 and pixel (100,100,100): gray is 25400, red is
                // (25400+5120)>>8 = 119, green is (25400+2560)>>8 = 109, and blue is 99.
                int gray = ((rgbr * r) >> 8) + ((rgbg * g) >> 8) + ((rgbb * b) >> 8);
                r = (gray + d2) >> 8;
                if (r < ((depth << 1) - 1)) r = 255;

                g = (gray + d1) >> 8;
                if (g < (depth - 1)) g = 255;

                b = gray >> 8;
                // Clamping caps bright pixels, whose lifted red or green can exceed 255, before
                // the channels are repacked.
                r = Math.Max(0, Math.Min(255, r));
                g = Math.Max(0, Math.Min(255, g));
                b = Math.Max(0, Math.Min(255, b));

                if (hasAlphaMap)
                {
                    alpha = alphaBuffer[i];
                    // Alpha-map values below 256 darken the pixel by alpha/256, so 128 halves each
                    // channel; 256 and above leave it as computed.
                    if (alpha < 256)
                    {
                        r = (r * alpha) >> 8;
                        g = (g * alpha) >> 8;
                        b = (b * alpha) >> 8;
                    }
                }

                // Masking each channel to one byte and reusing the input's top byte keeps the ARGB
                // layout of the input.
                img[i] = (ai & 0xFF) << 24 | (r & 0xFF) << 16 | (g & 0xFF) << 8 | (b & 0xFF);
            }
            return img;
        }
    }
}
