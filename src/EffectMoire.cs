/*
 * Applies a moire-style distortion. The constructor loads the saved degree from application
 * settings. showOptions adds a label, slider and Apply button to the grid, and the button's
 * handler stores and persists the slider value, then rebuilds the offset table. updateOffsetBuffer
 * fills that table with an absolute source coordinate for every pixel. processFrame lets the base
 * class remap the frame through the table into imageBuffer, so setDimension must run first to
 * allocate the buffers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows;
using System.IO.IsolatedStorage;

namespace CameraFX
{
    public class EffectMoire : EffectBasic
    {
        // MOIRE
        public double degree = 3.0;
        private Button ui_apply_button;
        private TextBlock ui_text;
        private Slider ui_slider;

        public EffectMoire() 
        {
            this.ImageName = "/images/effect_moire.jpg";
            this.EffectName = "Moire";
            this.hasOptions = true;

            IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;

            // Without a saved value the effect falls back to 3.0, the same as the field default.
            if (settings.Contains("moire_degree"))
            {
                this.degree = (double) settings["moire_degree"];
            }
            else
            {
                this.degree = 3.0;
            }
        }

        public override void showOptions(Grid root)
        {
            // The guard keeps a second call from adding duplicate controls; hideOptions removes
            // them and clears the flag.
            if (this.optionsVisible) return;

            this.optionsVisible = true;
            
            ui_text = new TextBlock();
            ui_text.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            ui_text.VerticalAlignment = System.Windows.VerticalAlignment.Top;
            ui_text.Margin = new System.Windows.Thickness(68, 208, 0, 0);
            ui_text.Height = 30;
            ui_text.Text = "Degree:";
            ui_text.Foreground = new SolidColorBrush(Colors.White);
            Grid.SetRow(ui_text, 1);
            root.Children.Add(ui_text);

            // Slider
            ui_slider = new Slider();
            ui_slider.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            ui_slider.VerticalAlignment = System.Windows.VerticalAlignment.Top;
            ui_slider.Margin = new System.Windows.Thickness(68, 244, 0, 0);
            ui_slider.Height = 84;
            ui_slider.Width = 460;
            ui_slider.LargeChange = 0.1;
            ui_slider.SmallChange = 1;
            ui_slider.Minimum = 1;
            ui_slider.Maximum = 10;
            // The slider starts at the current degree, but moving it changes nothing until Apply
            // is pressed.
            ui_slider.Value = this.degree;
            ui_slider.Background = new SolidColorBrush(Colors.Black);
            Grid.SetRow(ui_slider, 1);
            root.Children.Add(ui_slider);

            // Button
            ui_apply_button = new Button();
            ui_apply_button.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            ui_apply_button.VerticalAlignment = System.Windows.VerticalAlignment.Top;
            ui_apply_button.Margin = new System.Windows.Thickness(368, 308, 0, 0);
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

        public override void hideOptions(Grid root)
        {
            // Without this guard the fields would be null from an earlier hide, and Remove would
            // get null.
            if (!this.optionsVisible) return;

            this.optionsVisible = false;

            root.Children.Remove(ui_apply_button);
            ui_apply_button = null;
            
            root.Children.Remove(ui_text);
            ui_text = null;

            root.Children.Remove(ui_slider);
            ui_slider = null;
        }

        /// <summary>
        /// reads out the slider for moire degree
        /// </summary>
        void ui_apply_button_Click(object sender, EventArgs e)
        {
            // This is the only place the slider is read, and the button only exists while the
            // options are shown.
            this.degree = ui_slider.Value;

            IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;
            MainPage.saveValueToIsolatedStore(settings, "moire_degree", degree);
            // The saved value is read back by the constructor next time, and the table is rebuilt
            // at once instead of through the reset flag.
            settings.Save();

            // refresh offsetBuffer
            updateOffsetBuffer();
        }

        /// <summary>
        /// this method is called when changing the camera resolution or the moire degree
        /// </summary>
        protected override void updateOffsetBuffer()
        {
            // These must be the dimensions given to setDimension, because offsetBuffer holds two
            // shorts per pixel (x then y), which makes each row w * 2 entries long.
            int w = this.width;
            int h = this.height;

            double A;
            double R;

            double newX;
            double newY;
            int cx;
            int cy;
            int nx;
            int ny;

            cx = w / 2;
            cy = h / 2;

            int lineLength = w * 2;

            int pos;
            int px;
            int py;

            for (py = 0; py < h; py++)
            {
                // px moves over the interleaved pairs, and x = px / 2 is the real column.
                for (px = 0; px < lineLength; px += 2)
                {
                    pos = py * lineLength + px;
                    int x = px / 2;

                    int prex = (x - cx);
                    int prey = (py - cy);

                    // The pixel's polar angle and distance from the centre are found first. For an
                    // offset of (3, 4) with degree 3, R = 5 and A ≈ 0.927, and sin(15.93) ≈ -0.22
                    // gives newX ≈ -1.09.
                    A = Math.Atan2(prey, prex);
                    R = Math.Sqrt(prex * prex + prey * prey);
                    double fac2 = Math.Sin(A + degree * R);

                    // Both coordinates get the same value, so every source lies on the diagonal x
                    // = y, at most R from the origin.
                    newX = newY = R * fac2;

                    nx = (int)(newX);
                    ny = (int)(newY);

                    // The cast truncates toward zero, and anything not strictly between 0 and w
                    // becomes 0. The absolute filter accepts 0 as a valid coordinate, so such
                    // pixels sample column 0 or row 0 and do not keep their own colour.
                    if (nx > 0 && nx < w)
                    {
                        offsetBuffer[pos] = (short)nx;
                    }
                    else
                    {
                        offsetBuffer[pos] = 0;
                    }

                    if (ny > 0 && ny < h)
                    {
                        offsetBuffer[pos + 1] = (short)ny;
                    }
                    else
                    {
                        offsetBuffer[pos + 1] = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Implement the Moire filter!
        /// </summary>
        /// <param name="img"></param>
        public override int[] processFrame(int[] img)
        {
            // The filter writes only into imageBuffer, applying the alpha mask on the way, so the
            // copy puts the result into the caller's array.
            applyAbsoluteOffsetFilter(img);
            this.imageBuffer.CopyTo(img, 0);
            return img;
        }
    }
}
