/*
 * Displaces each pixel by a small random offset whose spread is set by a degree the user picks on
 * a slider and that persists in isolated application settings. showOptions adds a label, a slider
 * and an Apply button to row 1 of the given grid, and hideOptions removes them; optionsVisible
 * guards both so repeated calls do nothing. Apply stores the slider value, saves the settings and
 * rebuilds the offset table from a pseudo-random generator whose state carries over between calls.
 * processFrame passes the frame to the base class's relative offset filter and copies imageBuffer
 * back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.IO.IsolatedStorage;

namespace CameraFX
{
    /**
     * Effect: Random jitter
     */
    public class EffectRandomJitter : EffectBasic
    {
        private Button ui_apply_button;
        private TextBlock ui_text;
        private Slider ui_slider;
        /// <summary>
        /// Generator state; it starts from the same seed in each new instance, so a new instance
        /// repeats the same offset sequence.
        /// </summary>
        private uint randU = 100;
        private uint randV = 200;
        /// <summary>
        /// Must be at least 1 because updateOffsetBuffer takes a remainder by it; the slider's
        /// minimum of 1 keeps applied values there.
        /// </summary>
        private int degree = 5;

        public EffectRandomJitter()
        {
            ImageName = "/images/effect_jitter.jpg";
            EffectName = "Jitter";
            hasOptions = true;
            IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;
            // Without a stored value the degree falls back to 5, the same as the field
            // initializer.
            if (settings.Contains("jitter_degree"))
            {
                degree = (int)settings["jitter_degree"];
            }
            else
            {
                degree = 5;
            }
        }

        public override void showOptions(Grid root)
        {
            // Prevents a second call without hideOptions from adding duplicate controls to the
            // grid.
            if (this.optionsVisible) return;
            this.optionsVisible = true;

            ui_text = new TextBlock();
            ui_text.HorizontalAlignment = HorizontalAlignment.Left;
            ui_text.VerticalAlignment = VerticalAlignment.Top;
            ui_text.Margin = new Thickness(68, 208, 0, 0);
            ui_text.Height = 30;
            ui_text.Text = "Degree:";
            ui_text.Foreground = new SolidColorBrush(Colors.White);
            Grid.SetRow(ui_text, 1);
            root.Children.Add(ui_text);

            ui_slider = new Slider();
            ui_slider.HorizontalAlignment = HorizontalAlignment.Left;
            ui_slider.VerticalAlignment = VerticalAlignment.Top;
            ui_slider.Margin = new Thickness(68, 244, 0, 0);
            ui_slider.Height = 84;
            ui_slider.Width = 460;
            ui_slider.LargeChange = 1;
            ui_slider.SmallChange = 10;
            ui_slider.Minimum = 1;
            ui_slider.Maximum = 360;
            // The slider opens on the current degree, so a reopened panel shows the last applied
            // value.
            ui_slider.Value = this.degree;
            ui_slider.Background = new SolidColorBrush(Colors.Black);
            Grid.SetRow(ui_slider, 1);
            root.Children.Add(ui_slider);

            ui_apply_button = new Button();
            ui_apply_button.HorizontalAlignment = HorizontalAlignment.Left;
            ui_apply_button.VerticalAlignment = VerticalAlignment.Top;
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

        public override void hideOptions(Grid root)
        {
            // Controls are removed only when shown; the references are nulled so the next
            // showOptions builds fresh ones.
            if (!this.optionsVisible) return;

            this.optionsVisible = false;
            
            root.Children.Remove(ui_apply_button);
            ui_apply_button = null;

            root.Children.Remove(ui_text);
            ui_text = null;

            root.Children.Remove(ui_slider);
            ui_slider = null;
        }

        private void ui_apply_button_Click(object sender, System.EventArgs e)
        {
            // The slider's double is truncated to an int, within the slider's 1..360 range.
            this.degree = (int)ui_slider.Value;
            IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;
            MainPage.saveValueToIsolatedStore(settings, "jitter_degree", this.degree);
            settings.Save();
            // Rebuilding here puts the new degree into offsetBuffer at once; without this call the
            // old offsets would remain.
            this.updateOffsetBuffer();
        }

        private uint fastRandNumber()
        {
            // Each step multiplies the low 16 bits by a constant and adds the high 16 bits as a
            // carry; uint arithmetic wraps modulo 2^32.
            randU = 36969 * (randU & 65535) + (randU >> 16);
            randU = 18000 * (randU & 65535) + (randU >> 16);

            // The result is the state plus itself shifted left 16 bits, wrapping in uint.
            return (randU << 16) + randU;
        }

        protected override void updateOffsetBuffer()
        {
            int w = this.width;
            int h = this.height;

            int x, y, index;
            int i, j;
            // offsetBuffer holds an x,y pair of shorts for each pixel, so a row spans width*2
            // entries and pixel column absi sits at j*lineLength + 2*absi.
            int lineLength = w * 2;
            // Truncates degree/2: degree 1 gives spread 0 and an x that is always 0, while degree
            // 360 gives x in -180..179.
            int spread = (int)(degree / 2.0);
            for (j = 0; j < h; j++)
            {
                for (i = 0; i < lineLength; i+=2)
                {
                    index = j * lineLength + i;
                    int absi = i / 2;

                    // The remainder is taken of the unsigned number, so it runs 0..degree-1 and x
                    // runs -spread..degree-1-spread. With degree 5, x is -2..2.
                    x = (int)(fastRandNumber() % degree) - spread;
                    // The x offset is kept only if the target column absi + x lies in 1..width-1;
                    // otherwise the pixel gets 0.
                    if (absi + x > 0 && absi + x < w)
                    {
                        this.offsetBuffer[index] = (short)x;//x
                    }
                    else
                    {
                        this.offsetBuffer[index] = 0;
                    }

                    y = (int)(fastRandNumber() % degree) - spread;
                    // The same rule holds for rows: the target row j + y must lie in 1..height-1.
                    if (j + y > 0 && j + y < h)
                    {
                        this.offsetBuffer[index + 1] = (short)y;//y
                    }
                    else
                    {
                        this.offsetBuffer[index + 1] = 0;
                    }
                }
            }
        }

        public override int[] processFrame(int[] img)
        {
            // The table stores deltas from each pixel's own position, as the bounds checks on absi
            // + x and j + y show.
            this.applyRelativeOffsetFilter(img);
            this.imageBuffer.CopyTo(img, 0);
            return img;
        }
    }
}
