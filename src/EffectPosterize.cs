/*
 * Posterizes frames by snapping each colour channel down to one of a power-of-two number of evenly
 * spaced values, then darkening by an alpha map when one exists. The level count is loaded from
 * isolated-storage settings in the constructor. showOptions edits it through a slider that holds
 * its base-2 logarithm, and each slider change saves it. processFrame reads it again on every
 * frame to build its lookup tables.
 */
using System;
using System.IO.IsolatedStorage;
using System.Windows;
using System.Windows.Controls;

namespace CameraFX
{
    public class EffectPosterize : EffectBasic
    {
        /// <summary>
        /// Number of output values per channel; the slider sets it to 2, 4, 8, 16 or 32, and each
        /// of these divides 256.
        /// </summary>
        public int levels = 4;

        public EffectPosterize()
        {
            this.ImageName = "/images/effect_posterize.jpg";
            this.EffectName = "Posterize";
            this.hasOptions = true;

            IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;
            if (settings.Contains("posterize_levels")) levels = (int)settings["posterize_levels"];
            else levels = 4;
        }

        //options
        TextBlock ui_text;
        Slider ui_slider;
        public override void showOptions(Grid root)
        {
            if (this.optionsVisible)
                return;
            this.optionsVisible = true;
            ui_text = new TextBlock();
            ui_text.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            ui_text.VerticalAlignment = System.Windows.VerticalAlignment.Top;
            ui_text.Margin = new Thickness(68, 208, 0, 0);
            ui_text.Height = 30;
            ui_text.Text = "Number levels:";
            ui_text.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White);
            Grid.SetRow(ui_text, 1);
            root.Children.Add(ui_text);

            ui_slider = new Slider();
            ui_slider.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            ui_slider.VerticalAlignment = System.Windows.VerticalAlignment.Top;
            ui_slider.Margin = new Thickness(68, 244, 0, 0);
            ui_slider.Height = 84;
            ui_slider.Width = 460;
            ui_slider.LargeChange = 1;
            ui_slider.SmallChange = 1;
            ui_slider.Minimum = 1;
            ui_slider.Maximum = 5;
            // The slider shows the base-2 log of levels, so 4 levels appear at position 2.
            ui_slider.Value = Math.Log(levels, 2);
            ui_slider.ValueChanged += new RoutedPropertyChangedEventHandler<double>(ui_slider_ValueChanged);
            ui_slider.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Black);
            Grid.SetRow(ui_slider, 1);
            root.Children.Add(ui_slider);
        }

        public override void hideOptions(Grid root)
        {
            if (!this.optionsVisible)
                return;
            this.optionsVisible = false;

            root.Children.Remove(ui_text);
            ui_text = null;
            root.Children.Remove(ui_slider);
            ui_slider = null;

        }

        void ui_slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Truncating the slider position before the power keeps levels a power of two:
            // position 3.6 gives 2^3 = 8.
            levels = (int)Math.Pow(2,(int)ui_slider.Value);

            IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;
            MainPage.saveValueToIsolatedStore(settings, "posterize_levels", levels);
            settings.Save();
        }

        public override int[] processFrame(int[] img)
        {
            int r,g,b,a,pix,alpha;
            // Width of each input band; 4 levels give a range of 64.
            int range = 256 / levels;

            //Create the colors that the posterize algorithm snaps to
            byte[] redLevels = new byte[levels];
            byte[] greenLevels = new byte[levels];
            byte[] blueLevels = new byte[levels];
            for (int i = 0; i < levels; i++)
            {
                redLevels[i] = (byte)(i*range);
                greenLevels[i] = (byte)(i*range);
                blueLevels[i] = (byte)(i*range);
            }

            for (int i = 0; i < img.Length; i++)
            {
                pix = img[i];
                a = pix >> 24;
                r = (pix & 0x00FF0000) >> 16;
                g = (pix & 0x0000FF00) >> 8;
                b = (pix & 0x000000FF);

                // Dividing a channel by range picks its band, and the table returns the band's
                // lower bound: with range 64, 200 lands in band 3 and becomes 192. For a
                // slider-set level count, 255/range is at most levels-1, so the index stays inside
                // the table.
                r = redLevels[r / range];
                g = greenLevels[g / range];
                b = blueLevels[b / range];

                if (hasAlphaMap)
                {
                    alpha = alphaBuffer[i];
                    // An alpha below 256 scales all three snapped channels by alpha/256.
                    if (alpha < 256)
                    {
                        r = (r * alpha) >> 8;
                        g = (g * alpha) >> 8;
                        b = (b * alpha) >> 8;
                    }
                }
                img[i] = ((a & 0xFF) << 24) | ((r & 0xFF) << 16) | ((g & 0xFF) << 8) | (b & 0xFF);
            }

            return img;
        }
    }
}
