/*
 * Turns each camera frame into a green night-vision image. Each pixel's luminance decides whether
 * its channels are boosted. Then every pixel is tinted toward green and, when an alpha map exists,
 * darkened by it. The threshold and amplification that drive processFrame are read from
 * isolated-storage application settings in the constructor. They are edited through two sliders
 * that showOptions adds to the given grid, and each slider move writes its value back to the same
 * settings key. showOptions and hideOptions share optionsVisible, so controls are added and
 * removed only once per show and hide pair.
 */
using System.Windows;
using System.IO.IsolatedStorage;
using System.Windows.Controls;
using System;

namespace CameraFX
{
    public class EffectNightVision : EffectBasic
    {
        /// <summary>
        /// Pixels whose integer luminance is below this value get amplified; the slider limits it
        /// to 0 to 255, and 30 is used when no setting is stored.
        /// </summary>
        private byte threshold = 30;
        /// <summary>
        /// Gain applied to dark pixels; the slider keeps it between 1 and 3.
        /// </summary>
        private double amplification = 1.5;

        public EffectNightVision()
        {
            this.ImageName = "/images/effect_nightvision.jpg";
            this.EffectName = "Night vision";
            this.hasOptions = true;

            IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;
            // Unboxing needs the stored object to be exactly a byte or a double, which is the type
            // each slider handler stores.
            if (settings.Contains("nightvision_threshold")) threshold = (byte)settings["nightvision_threshold"];
            else threshold = 30;
            if (settings.Contains("nightvision_amplification")) amplification = (double)settings["nightvision_amplification"];
            else amplification = 1.5;
        }

        //options
        TextBlock ui_text;
        TextBlock ui_text_2;
        Slider ui_slider;
        Slider ui_slider_2;
        public override void showOptions(Grid root)
        {
            // Returning early keeps a second call from adding a duplicate set of controls to root.
            if (this.optionsVisible)
                return;
            this.optionsVisible = true;
            ui_text = new TextBlock();
            ui_text.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            ui_text.VerticalAlignment = System.Windows.VerticalAlignment.Top;
            ui_text.Margin = new Thickness(68, 112, 0, 0);
            ui_text.Height = 30;
            ui_text.Text = "Threshold:";
            ui_text.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White);
            Grid.SetRow(ui_text, 1);
            root.Children.Add(ui_text);

            ui_text_2 = new TextBlock();
            ui_text_2.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            ui_text_2.VerticalAlignment = System.Windows.VerticalAlignment.Top;
            ui_text_2.Margin = new Thickness(68, 250, 0, 0);
            ui_text_2.Height = 30;
            ui_text_2.Text = "Amplification:";
            ui_text_2.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White);
            Grid.SetRow(ui_text_2, 1);
            root.Children.Add(ui_text_2);

            ui_slider = new Slider();
            ui_slider.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            ui_slider.VerticalAlignment = System.Windows.VerticalAlignment.Top;
            ui_slider.Margin = new Thickness(68, 148, 0, 0);
            ui_slider.Height = 84;
            ui_slider.Width = 460;
            ui_slider.LargeChange = 1;
            ui_slider.SmallChange = 1;
            ui_slider.Minimum = 0;
            ui_slider.Maximum = 255;
            ui_slider.Value = threshold;
            // The handler is attached after Value is set from the field, so showing the options
            // does not itself trigger a save.
            ui_slider.ValueChanged += new RoutedPropertyChangedEventHandler<double>(ui_slider_ValueChanged);
            ui_slider.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Black);
            Grid.SetRow(ui_slider, 1);
            root.Children.Add(ui_slider);

            ui_slider_2 = new Slider();
            ui_slider_2.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            ui_slider_2.VerticalAlignment = System.Windows.VerticalAlignment.Top;
            ui_slider_2.Margin = new Thickness(68, 286, 0, 0);
            ui_slider_2.Height = 84;
            ui_slider_2.Width = 460;
            ui_slider_2.LargeChange = 0.2;
            ui_slider_2.SmallChange = 0.1;
            ui_slider_2.Minimum = 1;
            ui_slider_2.Maximum = 3;
            ui_slider_2.Value = amplification;
            ui_slider_2.ValueChanged += new RoutedPropertyChangedEventHandler<double>(ui_slider_2_ValueChanged);
            ui_slider_2.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Black);
            Grid.SetRow(ui_slider_2, 1);
            root.Children.Add(ui_slider_2);
        }

        public override void hideOptions(Grid root)
        {
            if (!this.optionsVisible)
                return;
            this.optionsVisible = false;

            // Each field is cleared after removal, so the next showOptions builds fresh controls.
            root.Children.Remove(ui_text);
            ui_text = null;
            root.Children.Remove(ui_slider);
            ui_slider = null;
            root.Children.Remove(ui_text_2);
            ui_text_2 = null;
            root.Children.Remove(ui_slider_2);
            ui_slider_2 = null;
            
        }

        void ui_slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The cast truncates the slider's double, so a position of 29.9 gives threshold 29.
            threshold = (byte)ui_slider.Value;

            IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;
            MainPage.saveValueToIsolatedStore(settings, "nightvision_threshold", threshold);
            // Save writes the settings out at once, so the value is still there after the app
            // restarts.
            settings.Save();
        }
        void ui_slider_2_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            amplification = ui_slider_2.Value;

            IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;
            MainPage.saveValueToIsolatedStore(settings, "nightvision_amplification", amplification);
            settings.Save();
        }

        public override int[] processFrame(int[] img)
        {
            int r, g, b, a, pix, gray, alpha;
            // Amplification in 8.8 fixed point: 1.5 becomes 384, so multiplying by it and shifting
            // right by 8 scales by 1.5 in integer math.
            int ampFixed = (int)(amplification * 256);
            

            for (int i = 0; i < img.Length; i++)
            {
                pix = img[i];
                // The arithmetic shift can make a negative for alpha above 127, but only its low
                // byte is packed back, so the original alpha is kept.
                a = pix >> 24;
                r = (pix & 0x00FF0000) >> 16;
                g = (pix & 0x0000FF00) >> 8;
                b = (pix & 0x000000FF);
                // Integer luminance with 30, 59 and 11 percent weights for red, green and blue.
                gray = (r * 30 + g * 59 + b * 11) / 100;
                // Channels move to 8.8 fixed point so the gain and tint multiplications keep
                // fractional precision until the last shift.
                r = r << 8;
                g = g << 8;
                b = b << 8;

                // Example with gain 1.5 and threshold 30: the pixel (20,20,20) has gray 20, so it
                // is boosted, and each channel becomes 5120*384>>8 = 7680, which is 30 in 8.8
                // form.
                if (gray < threshold)
                {
                    r = (r * ampFixed) >> 8;
                    g = (g * ampFixed) >> 8;
                    b = (b * ampFixed) >> 8;
                }

                // Each tint multiplies by a fraction of 256, and the second shift drops the 8.8
                // fraction; the example's 7680 becomes red 5, green 28 and blue 2.
                r = ((r * 0x33) >> 8) >> 8; //51/256
                g = ((g * 0xF3) >> 8) >> 8; //243/256
                b = ((b * 0x19) >> 8) >> 8; //25/256

                // Only boosted pixels can exceed 255: an unboosted full green ends at 242, but
                // with gain 3 it reaches 726 before this clamp.
                r = Math.Max(0, Math.Min(255, r));
                g = Math.Max(0, Math.Min(255, g));
                b = Math.Max(0, Math.Min(255, b));

                if (hasAlphaMap)
                {
                    alpha = alphaBuffer[i];
                    // An alpha of 256 or more leaves the pixel as is; smaller values scale each
                    // channel by alpha/256, so 128 halves it.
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
