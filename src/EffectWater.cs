/*
 * Gives frames a water ripple by displacing pixels. updateOffsetBuffer fills offsetBuffer with one
 * interleaved (x, y) source coordinate pair per pixel, moved by a sine of the row and a cosine of
 * the column scaled by wave, and processFrame applies that table to each frame. wave is loaded
 * from isolated storage in the constructor. The Apply button writes wave back to storage and
 * rebuilds the table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CameraFX
{
    public class EffectWater : EffectBasic
    {
        Button ui_apply_button;
        TextBlock ui_text;
        Slider ui_slider;

        /// <summary>
        /// Ripple amplitude in pixels; the slider allows 1 to 50.
        /// </summary>
        public double wave = 3.0f;
        
        public EffectWater() : base()
        {
            ImageName = "/images/effect_water.jpg";
            EffectName = "Water";
            hasOptions = true;

            var settings = System.IO.IsolatedStorage.IsolatedStorageSettings.ApplicationSettings;
            if (settings.Contains("water_wave"))
            {
                // The stored value is read back as a double because Apply saves the slider's
                // double value.
                wave = (double)settings["water_wave"];
            }
            else
            {
                wave = 3.0f;
            }
        }

        public override void showOptions(System.Windows.Controls.Grid root)
        {
            // The optionsVisible guard stops a second call from adding duplicate controls;
            // hideOptions clears it again.
            if (optionsVisible) return;
            optionsVisible = true;

            ui_text = new TextBlock();
            ui_text.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            ui_text.VerticalAlignment = System.Windows.VerticalAlignment.Top;
            ui_text.Margin = new Thickness(68.0f, 208.0f, 0, 0);
            ui_text.Height = 30;
            ui_text.Text = "Wave:";
            ui_text.Foreground = new SolidColorBrush(Colors.White);
            Grid.SetRow(ui_text, 1);
            root.Children.Add(ui_text);

            ui_slider = new Slider();
            ui_slider.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            ui_slider.VerticalAlignment = System.Windows.VerticalAlignment.Top;
            ui_slider.Margin = new Thickness(68.0f, 244.0f, 0, 0);
            ui_slider.Height = 84;
            ui_slider.Width = 460;
            ui_slider.LargeChange = 0.1f;
            ui_slider.SmallChange = 1.0f;
            ui_slider.Minimum = 1.0f;
            ui_slider.Maximum = 50.0f;
            ui_slider.Value = wave;
            ui_slider.Background = new SolidColorBrush(Colors.Black);
            Grid.SetRow(ui_slider, 1);
            root.Children.Add(ui_slider);

            ui_apply_button = new Button();
            ui_apply_button.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            ui_apply_button.VerticalAlignment = System.Windows.VerticalAlignment.Top;
            ui_apply_button.Margin = new Thickness(368.0f, 308.0f, 0, 0);
            ui_apply_button.Width = 160.0f;
            ui_apply_button.Height = 72.0f;
            ui_apply_button.Content = "Apply";
            ui_apply_button.Foreground = new SolidColorBrush(Colors.White);
            ui_apply_button.Background = new SolidColorBrush(Colors.Black);
            ui_apply_button.BorderBrush = new SolidColorBrush(Colors.White);
            ui_apply_button.Click += ui_apply_button_Click;
            Grid.SetRow(ui_apply_button, 1);
            root.Children.Add(ui_apply_button);
        }

        public override void hideOptions(System.Windows.Controls.Grid root)
        {
            if (optionsVisible == false) return;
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
            // ui_slider is always set here, because the button exists only while the options are
            // shown.
            wave = ui_slider.Value;

            var settings = System.IO.IsolatedStorage.IsolatedStorageSettings.ApplicationSettings;
            MainPage.saveValueToIsolatedStore(settings, "water_wave", wave);
            settings.Save();

            // Rebuilding the offsets right away makes the next processed frame use the new
            // amplitude.
            updateOffsetBuffer();
        }
        
        //generate the offset buffer
        protected override void updateOffsetBuffer()
        {
            int _width = width;
            int _height = height;

            double wave_x;
            double wave_y;
            double x2, y2;
            double sine, cosine;
            int x, y, pos;

            // Each pixel takes two shorts in offsetBuffer, so a row is twice the width long.
            int swidth = _width * 2;

            for (y = 0; y < _height; y++)
            {
                for (x = 0; x < swidth; x = x + 2)
                {
                    pos = (y * swidth) + x;

                    // x steps by 2 over the interleaved pairs, so halving it gives the pixel
                    // column.
                    int _x = x / 2;

                    // One wave period spans 128 pixels, and the horizontal shift depends only on
                    // the row. For example, y = 32 gives sin(π/2) = 1, so with wave = 3 every
                    // pixel in that row samples 3 columns to the right.
                    sine = Math.Sin(2.0f * Math.PI * y / 128.0f);
                    wave_x = wave * sine;

                    cosine = Math.Cos(2.0f * Math.PI * _x / 128.0f);
                    wave_y = wave * cosine;

                    x2 = (_x + wave_x);
                    y2 = (y + wave_y);

                    // The test is strict, so a result of exactly 0 or beyond the edge falls back
                    // to coordinate 0 and samples column 0 rather than going black. Inside the
                    // range the cast truncates, so 10 − 2.5 = 7.5 becomes 7.
                    if (x2 > 0.0f && x2 < _width)
                    {
                        offsetBuffer[pos] = (short)x2;
                    }
                    else
                    {
                        offsetBuffer[pos] = 0;
                    }

                    if (y2 > 0.0f && y2 < _height)
                    {
                        offsetBuffer[pos + 1] = (short)y2;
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
            applyAbsoluteOffsetFilter(img);
            // The filtered result is copied back into the caller's array, so the returned array is
            // the same one that was passed in.
            imageBuffer.CopyTo(img, 0);
            return img;
        }
    }
}
