/*
 * Applies a threshold-driven inversion to each frame in place. Channels darker than the threshold
 * are pushed brighter and channels at or above it go black, then an optional alpha map dims the
 * result while the alpha byte is kept. threshold comes from application settings at construction.
 * The options slider, which showOptions and hideOptions add to and remove from the host grid,
 * rewrites and saves it.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Newtonsoft.Json;
using System.IO.IsolatedStorage;

namespace CameraFX
{
    public class EffectSolarize : EffectBasic
    {
        /// <summary>
        /// Cut-off in channel units, 0 to 255 from the slider; the saved value replaces this
        /// default in the constructor.
        /// </summary>
        public byte threshold = 50;

        private System.Windows.Controls.TextBlock ui_text;
        private System.Windows.Controls.Slider ui_slider;

        public EffectSolarize()
        {
            ImageName = "/images/effect_solarize.jpg";
            EffectName = "Solarize";
            hasOptions = true;

            IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;
            if (settings.Contains("solarize_threshold"))
            {
                // Unboxing cast: the stored object must be a boxed byte for this to succeed.
                threshold = (byte)settings["solarize_threshold"];
            }
            else
            {
                threshold = 50;
            }
        }

        public override void showOptions(Grid root)
        {
            // Repeated calls return early, so the grid never gets two sets of controls.
            if (optionsVisible)
                return;
            optionsVisible = true;
            ui_text = new System.Windows.Controls.TextBlock();
            ui_text.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            ui_text.VerticalAlignment = System.Windows.VerticalAlignment.Top;
            ui_text.Margin = new Thickness(68, 208, 0, 0);
            ui_text.Height = 30;
            ui_text.Text = "Threshold:";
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
            ui_slider.Maximum = 255;
            ui_slider.Value = threshold;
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
            // The slider runs 0 to 255, so the value fits a byte; fractions are truncated and each
            // move is saved at once.
            threshold = (byte)ui_slider.Value;

            IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;
            MainPage.saveValueToIsolatedStore(settings, "solarize_threshold", threshold);
            settings.Save();
        }

        public override int[] processFrame(int[] img)
        {
            int r, g, b, ai, p, alpha;

            for (int i = 0; i < img.Length; i++)
            {
                p = img[i];
                ai = (p >> 24);
                r = (p & 0xFF0000) >> 16;
                g = (p & 0xFF00) >> 8;
                b = (p & 0xFF);

                // The zero check avoids dividing by zero, so a zero channel stays 0. For threshold
                // 50, a channel of 25 gives 256 and clamps to 255, 40 gives 64, 50 gives 0, and
                // 100 gives -128 and clamps to 0.
                if (r > 0)
                    r = ((threshold - r) << 8) / r;
                if (g > 0)
                    g = ((threshold - g) << 8) / g;
                if (b > 0)
                    b = ((threshold - b) << 8) / b;

                // Clamping turns every channel at or above the threshold into 0 and caps dark
                // channels, roughly those at or below half the threshold, at 255.
                r = Math.Max(0, Math.Min(255, r));
                g = Math.Max(0, Math.Min(255, g));
                b = Math.Max(0, Math.Min(255, b));

                if (hasAlphaMap)
                {
                    alpha = alphaBuffer[i];
                    // Alpha values under 256 scale each channel by alpha/256; larger values leave
                    // the pixel as computed.
                    if (alpha < 256)
                    {
                        r = (r * alpha) >> 8;
                        g = (g * alpha) >> 8;
                        b = (b * alpha) >> 8;
                    }
                }

                img[i] = (ai & 0xFF) << 24 | (r & 0xFF) << 16 | (g & 0xFF) << 8 | (b & 0xFF);
            }
            return img;
        }
    }
}
