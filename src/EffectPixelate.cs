/*
 * Pixelates camera frames by giving each pixel an offset to a sample position, so all pixels of a
 * block point at the same place, with optional grid lines. The block size and grid flag are loaded
 * from isolated-storage settings in the constructor. They are edited through a text box, a check
 * box and an Apply button that showOptions adds to the grid. Apply checks the size, stores both
 * values and rebuilds offsetBuffer through updateOffsetBuffer. processFrame passes each frame to
 * applyRelativeOffsetFilter, then copies imageBuffer back over it.
 */
using System.Windows.Controls;
using System.Windows;
using System.IO.IsolatedStorage;
using System;

namespace CameraFX
{
    public class EffectPixelate : EffectBasic
    {
        /// <summary>
        /// Block size in pixels; Apply keeps it between 1 and the smaller frame dimension, and
        /// falls back to 15 on bad input.
        /// </summary>
        private int offset = 15;
        /// <summary>
        /// When set, block boundary columns and rows are pointed at column 0 or row 0 instead of at
        /// the next block.
        /// </summary>
        private bool grid;

        public EffectPixelate()
        {
            this.ImageName = "/images/effect_pixelize.jpg";
            this.EffectName = "Pixelate";
            this.hasOptions = true;

            IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;
            if (settings.Contains("pixelize_grid")) grid = (bool)settings["pixelize_grid"];
            else grid = false;
            if (settings.Contains("pixelize_offset")) offset = (int)settings["pixelize_offset"];
            else offset = 15;
        }

        //options
        Button ui_apply_button;
        TextBlock ui_text;
        TextBox ui_offset;
        CheckBox ui_grid;
        public override void showOptions(Grid root)
        {
            if (this.optionsVisible)
                return;
            this.optionsVisible = true;
            ui_text = new TextBlock();
            ui_text.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            ui_text.VerticalAlignment = System.Windows.VerticalAlignment.Top;
            ui_text.Margin = new Thickness(68, 158, 0, 0);
            ui_text.Height = 30;
            ui_text.Text = "Pixel offset:";
            ui_text.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White);
            Grid.SetRow(ui_text, 1);
            root.Children.Add(ui_text);
            ui_offset = new TextBox();
            ui_offset.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            ui_offset.VerticalAlignment = System.Windows.VerticalAlignment.Top;
            ui_offset.Margin = new Thickness(87, 186, 0, 0);
            ui_offset.Height = 72;
            ui_offset.Width = 460;
            ui_offset.Text = Convert.ToString(offset);
            ui_offset.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White);
            ui_offset.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Black);
            ui_offset.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White);
            ui_offset.InputScope = new System.Windows.Input.InputScope() { Names = { new System.Windows.Input.InputScopeName() { NameValue = System.Windows.Input.InputScopeNameValue.TelephoneNumber } } };
            Grid.SetRow(ui_offset, 1);
            root.Children.Add(ui_offset);
            ui_grid = new CheckBox();
            ui_grid.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            ui_grid.VerticalAlignment = System.Windows.VerticalAlignment.Top;
            ui_grid.Margin = new Thickness(87, 264, 0, 0);
            ui_grid.Height = 72;
            ui_grid.Content = "Show grid";
            ui_grid.IsChecked = grid;
            ui_grid.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White);
            ui_grid.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White);
            ui_grid.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White);
            Grid.SetRow(ui_grid, 1);
            root.Children.Add(ui_grid);

            ui_apply_button = new Button();
            ui_apply_button.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            ui_apply_button.VerticalAlignment = System.Windows.VerticalAlignment.Top;
            ui_apply_button.Margin = new Thickness(368, 308, 0, 0);
            ui_apply_button.Width = 160;
            ui_apply_button.Height = 72;
            ui_apply_button.Content = "Apply";
            ui_apply_button.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White);
            ui_apply_button.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Black);
            ui_apply_button.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White);
            ui_apply_button.Click += new RoutedEventHandler(ui_apply_button_Click);
            Grid.SetRow(ui_apply_button, 1);
            root.Children.Add(ui_apply_button);
        }

        public override void hideOptions(Grid root)
        {
            if (!this.optionsVisible)
                return;
            this.optionsVisible = false;

            root.Children.Remove(ui_apply_button);
            ui_apply_button = null;
            root.Children.Remove(ui_text);
            ui_text = null;
            root.Children.Remove(ui_offset);
            ui_offset = null;
            root.Children.Remove(ui_grid);
            ui_grid = null;
        }

        void ui_apply_button_Click(object sender, EventArgs e)
        {
            try
            {
                // The text is parsed as a double and truncated, so "12.7" gives 12; values below 1
                // become 1, and values beyond the smaller of width and height are cut to it.
                offset = Math.Min(Math.Max((int)Convert.ToDouble(ui_offset.Text), 1), Math.Min(width, height));
            }
            catch (Exception)
            {
                // Empty or unparseable text falls back to the default size.
                offset = 15;
            }
            grid = ui_grid.IsChecked.Value;

            IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;
            MainPage.saveValueToIsolatedStore(settings, "pixelize_grid", grid);
            MainPage.saveValueToIsolatedStore(settings, "pixelize_offset", offset);
            settings.Save();

            // New settings reach frames only once the offset table is rebuilt here.
            updateOffsetBuffer();
        }

        protected override void updateOffsetBuffer()
        {
            int width = this.width;
            int height = this.height;
            int offX, offY, index, px, y;
            // offsetBuffer holds an interleaved x,y offset pair for each pixel, so each row spans
            // twice the width.
            int lineLength = width * 2;

            for (y = 0; y < height; y++)
            {
                for (px = 0; px < lineLength; px += 2)
                {
                    index = y * lineLength + px;
                    int x = px / 2;
                    // offX is the distance to the next block's first column: with offset 15, x
                    // from 0 to 14 gets 15 down to 1, all reaching column 15, and x 15 gets 15
                    // again.
                    offX = offset - (x % offset);
                    // With grid on, a block's first column gets -x, which reaches column 0; a
                    // target outside the frame gets 0, so the pixel samples itself.
                    if (grid && offX == offset)
                        offsetBuffer[index] = (short)(-x);
                    else if (x + offX > 0 && x + offX < width) offsetBuffer[index] = (short)offX;
                    else offsetBuffer[index] = 0;

                    // Rows follow the same rule: offY reaches the next block's first row, grid
                    // rows get -y, and a target outside the frame gets 0.
                    offY = offset - (y % offset);
                    if (grid && offY == offset)
                        offsetBuffer[index + 1] = (short)(-y);
                    else if (y + offY > 0 && y + offY < height) offsetBuffer[index + 1] = (short)offY;
                    else offsetBuffer[index + 1] = 0;
                }
            }
        }

        public override int[] processFrame(int[] img)
        {
            // img is both input and output: after the filter runs, imageBuffer is copied over it.
            applyRelativeOffsetFilter(img);
            imageBuffer.CopyTo(img, 0);
            return img;
        }
    }
}
