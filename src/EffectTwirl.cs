/*
 * Twirls each frame around its centre by rotating every pixel's sampling position through an angle
 * that grows with its distance from the centre. updateOffsetBuffer fills a lookup table with one
 * source coordinate pair per pixel. processFrame hands the frame to applyAbsoluteOffsetFilter and
 * copies imageBuffer back. degree is loaded from application settings at construction, and in the
 * options panel only the Apply button stores the slider value, saves it and rebuilds the table, so
 * moving the slider alone changes nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Newtonsoft.Json;
using Microsoft.Xna.Framework.Media;
using System.IO.IsolatedStorage;

namespace CameraFX
{
    public class EffectTwirl : EffectBasic
    {
        /// <summary>
        /// Radians of extra rotation per pixel of radius, 0.001 to 0.1 on the slider.
        /// </summary>
        public double degree = 0.05;

        private System.Windows.Controls.Button ui_apply_button;
        private System.Windows.Controls.TextBlock ui_text;
        private System.Windows.Controls.Slider ui_slider;

        public EffectTwirl()
        {
            ImageName = "/images/effect_swirl.jpg";
            EffectName = "Twirl";
            hasOptions = true;

            IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;
            if (settings.Contains("twirl_degree"))
            {
                // Unboxing cast: the stored object must be a boxed double.
                degree = (double)settings["twirl_degree"];
            }
            else
            {
                degree = 0.05;
            }
        }

        public override void showOptions(Grid root)
        {
            if (optionsVisible)
                return;
            optionsVisible = true;
            ui_text = new System.Windows.Controls.TextBlock();
            ui_text.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            ui_text.VerticalAlignment = System.Windows.VerticalAlignment.Top;
            ui_text.Margin = new Thickness(68, 208, 0, 0);
            ui_text.Height = 30;
            ui_text.Text = "Twirl degree:";
            ui_text.Foreground = new SolidColorBrush(Colors.White);
            Grid.SetRow(ui_text, 1);
            root.Children.Add(ui_text);

            ui_slider = new System.Windows.Controls.Slider();
            ui_slider.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            ui_slider.VerticalAlignment = System.Windows.VerticalAlignment.Top;
            ui_slider.Margin = new Thickness(68, 244, 0, 0);
            ui_slider.Height = 84;
            ui_slider.Width = 460;
            ui_slider.LargeChange = 0.01;
            ui_slider.SmallChange = 0.001;
            ui_slider.Minimum = 0.001;
            ui_slider.Maximum = 0.1;
            // No ValueChanged handler is attached; the slider is read only when Apply is pressed.
            ui_slider.Value = degree;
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
            // degree must be set before updateOffsetBuffer runs, because the table is computed
            // from it.
            degree = ui_slider.Value;
            IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;
            MainPage.saveValueToIsolatedStore(settings, "twirl_degree", degree);
            settings.Save();
            updateOffsetBuffer();
        }

        protected override void updateOffsetBuffer()
        {
            int w = width;
            int h = height;

            double theta, radius, _x, _y;
            int hh = w / 2, hv = h / 2;
            int i, j, pos, x;
            // The table holds two shorts per pixel, source x then source y, so a row spans twice
            // the width and pixel (x, j) sits at j*2w + 2x.
            int bw = w << 1;

            for (j = 0; j < h; j++)
            {
                for (i = 0; i < bw; i += 2)
                {
                    pos = j * bw + i;
                    x = i >> 1;
                    int dx = x - hh;
                    int dy = j - hv;
                    // Example with degree 0.05: a pixel 20 pixels right of centre has theta 0 and
                    // radius 20, is rotated by 1 radian, and samples about (hh+10.8, hv+16.8).
                    theta = Math.Atan2(dy, dx);
                    radius = Math.Sqrt(dx * dx + dy * dy);

                    double ct = Math.Cos(theta + degree * radius);
                    _x = hh + radius * ct;

                    // Coordinates outside the open range 0 to w, including exactly 0, fall back to
                    // the pixel's own x; in-range values are truncated toward zero.
                    if (_x > 0 && _x < w)
                    {
                        offsetBuffer[pos] = (short)_x;
                    }
                    else
                    {
                        offsetBuffer[pos] = (short)x;
                    }

                    ct = Math.Sin(theta + degree * radius);
                    _y = hv + radius * ct;

                    // The same rule applies to y: out-of-range results keep the pixel's own row.
                    if (_y > 0 && _y < h)
                    {
                        offsetBuffer[pos + 1] = (short)_y;
                    }
                    else
                    {
                        offsetBuffer[pos + 1] = (short)j;
                    }
                }
            }
        }

        public override int[] processFrame(int[] img)
        {
            // The result is taken from imageBuffer and copied into img, so the caller gets it back
            // in its own array.
            applyAbsoluteOffsetFilter(img);
            imageBuffer.CopyTo(img, 0);
            return img;
        }
    }
}
