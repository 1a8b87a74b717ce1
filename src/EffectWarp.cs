/*
 * Warps each frame radially around its centre. Every pixel samples along its own direction from
 * the centre, at a distance of factor times the square root of its radius. Pixels closer than
 * factor squared therefore sample farther out, and pixels beyond it sample nearer in.
 * updateOffsetBuffer precomputes one source coordinate pair per pixel, and processFrame applies
 * them through applyAbsoluteOffsetFilter and copies imageBuffer back. factor comes from
 * application settings at construction; the slider is read only when Apply is pressed, which
 * stores and saves the value and rebuilds the table.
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
    public class EffectWarp : EffectBasic
    {
        /// <summary>
        /// Scale applied to the square root of the radius, 0.1 to 50 on the slider.
        /// </summary>
        public double factor = 10;

        private System.Windows.Controls.Button ui_apply_button;
        private System.Windows.Controls.TextBlock ui_text;
        private System.Windows.Controls.Slider ui_slider;

        public EffectWarp()
        {
            ImageName = "/images/effect_warp.jpg";
            EffectName = "Warp";
            hasOptions = true;

            IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;
            if (settings.Contains("warp_factor"))
            {
                // Unboxing cast: the stored object must be a boxed double.
                factor = (double)settings["warp_factor"];
            }
            else
            {
                factor = 10;
            }
        }

        public override void showOptions(Grid root)
        {
            // Returning early on a second call keeps duplicate controls out of the grid.
            if (optionsVisible)
                return;
            optionsVisible = true;
            ui_text = new System.Windows.Controls.TextBlock();
            ui_text.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            ui_text.VerticalAlignment = System.Windows.VerticalAlignment.Top;
            ui_text.Margin = new Thickness(68, 208, 0, 0);
            ui_text.Height = 30;
            ui_text.Text = "Factor:";
            ui_text.Foreground = new SolidColorBrush(Colors.White);
            Grid.SetRow(ui_text, 1);
            root.Children.Add(ui_text);

            ui_slider = new System.Windows.Controls.Slider();
            ui_slider.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            ui_slider.VerticalAlignment = System.Windows.VerticalAlignment.Top;
            ui_slider.Margin = new Thickness(68, 244, 0, 0);
            ui_slider.Height = 84;
            ui_slider.Width = 460;
            ui_slider.LargeChange = 0.1;
            ui_slider.SmallChange = 1;
            ui_slider.Minimum = 0.1;
            ui_slider.Maximum = 50;
            ui_slider.Value = factor;
            ui_slider.Background = new SolidColorBrush(Colors.Black);
            Grid.SetRow(ui_slider, 1);
            root.Children.Add(ui_slider);

            ui_apply_button = new System.Windows.Controls.Button();
            ui_apply_button.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            ui_apply_button.VerticalAlignment = System.Windows.VerticalAlignment.Top;
            ui_apply_button.Margin = new Thickness(368, 308, 0, 0);
            ui_apply_button.Width = 160;
            ui_apply_button.Height = 72;
            ui_apply_button.Content = "Apply";
            ui_apply_button.Foreground = new SolidColorBrush(Colors.White);
            ui_apply_button.Background = new SolidColorBrush(Colors.Black);
            ui_apply_button.BorderBrush = new SolidColorBrush(Colors.White);
            ui_apply_button.Click += new RoutedEventHandler(ui_apply_button_Click);
            Grid.SetRow(ui_apply_button, 1);
            root.Children.Add(ui_apply_button);
        }


        /// <summary>
        /// Removes all three controls and drops the references; the early return makes a second
        /// call harmless.
        /// </summary>
        public override void hideOptions(Grid root)
        {
            if (!optionsVisible)
                return;
            optionsVisible = false;
            root.Children.Remove(ui_apply_button);
            ui_apply_button = null;
            root.Children.Remove(ui_text);
            ui_text = null;
            root.Children.Remove(ui_slider);
            ui_slider = null;
        }

        private void ui_apply_button_Click(object sender, EventArgs e)
        {
            // factor must be updated before updateOffsetBuffer, which reads it to rebuild the
            // table.
            factor = ui_slider.Value;
            IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;
            MainPage.saveValueToIsolatedStore(settings, "warp_factor", factor);
            settings.Save();
            updateOffsetBuffer();
        }

        protected override void updateOffsetBuffer()
        {
            int w = width;
            int h = height;

            double theta, radius, d, v;
            int _x, _y;
            int hh = w / 2, hv = h / 2;
            int i, j, pos, x;
            // The table holds two shorts per pixel, source x then source y, so pixel (x, j) is at
            // j*2w + 2x.
            int bw = w << 1;

            for (j = 0; j < h; j++)
            {
                for (i = 0; i < bw; i += 2)
                {
                    pos = j * bw + i;
                    x = i >> 1;
                    int dx = x - hh;
                    int dy = j - hv;
                    theta = Math.Atan2(dy, dx);
                    radius = Math.Sqrt(dx * dx + dy * dy);
                    // Example with factor 10: radius 25 gives d 50, so the pixel samples twice as
                    // far out; radius 100 gives d 100 and samples itself; radius 400 gives d 200,
                    // half the distance.
                    d = Math.Sqrt(radius) * factor;
                    v = Math.Cos(theta);
                    _x = (int)(hh + d * v);

                    // The source coordinate is truncated before the test. Anything outside the
                    // open range 0 to w is replaced by 0, the first column, rather than by the
                    // pixel's own x.
                    if (_x > 0 && _x < w)
                    {
                        offsetBuffer[pos] = (short)_x;
                    }
                    else
                    {
                        offsetBuffer[pos] = 0;
                    }

                    v = Math.Sin(theta);
                    _y = (int)(hv + d * v);

                    // The same rule applies to y: out-of-range rows become 0, the top row.
                    if (_y > 0 && _y < h)
                    {
                        offsetBuffer[pos + 1] = (short)_y;
                    }
                    else
                    {
                        offsetBuffer[pos + 1] = 0;
                    }
                }
            }
        }

        public override int[] processFrame(int[] img)
        {
            // The result is taken from imageBuffer and copied into img, so the caller receives it
            // in the array it passed in.
            applyAbsoluteOffsetFilter(img);
            imageBuffer.CopyTo(img, 0);
            return img;
        }
    }
}
