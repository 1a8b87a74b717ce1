// Stand-in for the phone's runtime: Silverlight's System.Windows.Controls and .Shapes, only the
// members the app calls. An element keeps its property values and raises its events; nothing renders.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media;

namespace System.Windows.Controls
{
    public enum Orientation { Vertical, Horizontal }

    public class Control : FrameworkElement
    {
        public bool IsEnabled { get; set; } = true;
        public Brush Foreground { get; set; }
        public Brush Background { get; set; }
        public Brush BorderBrush { get; set; }
        public FontFamily FontFamily { get; set; }
        public double FontSize { get; set; }
    }

    public class ContentControl : Control
    {
        public object Content { get; set; }
    }

    public class UserControl : Control
    {
        public UIElement Content { get; set; }
    }

    public class Page : UserControl { }

    public class Panel : FrameworkElement
    {
        public List<UIElement> Children { get; } = new List<UIElement>();
        public Brush Background { get; set; }
    }

    public class ColumnDefinition : DependencyObject
    {
        public GridLength Width { get; set; }
    }

    public class RowDefinition : DependencyObject
    {
        public GridLength Height { get; set; }
    }

    public class Grid : Panel
    {
        public List<ColumnDefinition> ColumnDefinitions { get; } = new List<ColumnDefinition>();
        public List<RowDefinition> RowDefinitions { get; } = new List<RowDefinition>();

        /// <summary>
        /// Only Grid.Row is recorded; no layout is ever computed, so the row has no effect on
        /// position.
        /// </summary>
        public static void SetRow(UIElement element, int value) => element.attached["Grid.Row"] = value;
    }

    public class StackPanel : Panel
    {
        public Orientation Orientation { get; set; }
    }

    public class TextBlock : FrameworkElement
    {
        public string Text { get; set; } = "";
        public Brush Foreground { get; set; }
        public TextWrapping TextWrapping { get; set; }
    }

    public class TextBox : Control
    {
        public string Text { get; set; } = "";
        public bool AcceptsReturn { get; set; }
        public TextWrapping TextWrapping { get; set; }
        public InputScope InputScope { get; set; }
    }

    /// <summary>
    /// PerformClick raises Click even when IsEnabled is false, whereas a disabled Silverlight
    /// button receives no clicks.
    /// </summary>
    public class Button : ContentControl
    {
        public event RoutedEventHandler Click;

        /// <summary>Host input: a press of the button.</summary>
        public void PerformClick() => Click?.Invoke(this, new RoutedEventArgs());
    }

    public class CheckBox : ContentControl
    {
        public bool? IsChecked { get; set; } = false;
    }

    /// <summary>Value stays within Minimum..Maximum; a change raises ValueChanged with old and new value.</summary>
    public abstract class RangeBase : Control
    {
        double minimum, maximum = 1, value;

        public double Minimum
        {
            get => minimum;
            set { minimum = value; maximum = Math.Max(maximum, minimum); Value = this.value; }
        }
        public double Maximum
        {
            get => maximum;
            set { maximum = Math.Max(value, minimum); Value = this.value; }
        }
        public double Value
        {
            get => value;
            set
            {
                double coerced = Math.Min(Math.Max(value, minimum), maximum);
                if (coerced == this.value) return;
                double old = this.value;
                this.value = coerced;
                ValueChanged?.Invoke(this, new RoutedPropertyChangedEventArgs<double>(old, coerced));
            }
        }
        public double SmallChange { get; set; } = 0.1;
        public double LargeChange { get; set; } = 1;
        public event RoutedPropertyChangedEventHandler<double> ValueChanged;
    }

    public class Slider : RangeBase
    {
        public Slider() { Maximum = 10; }
    }

    public class ProgressBar : RangeBase { }

    public class SelectionChangedEventArgs : RoutedEventArgs { }
    public delegate void SelectionChangedEventHandler(object sender, SelectionChangedEventArgs e);

    /// <summary>
    /// Keeps ItemsSource and the selection; a change of SelectedIndex raises SelectionChanged, and a
    /// new ItemsSource clears the selection, as on the phone.
    /// </summary>
    public class ListBox : Control
    {
        IEnumerable itemsSource;
        int selectedIndex = -1;

        public IEnumerable ItemsSource
        {
            get => itemsSource;
            set { SelectedIndex = -1; itemsSource = value; }
        }
        /// <summary>
        /// Items is a fresh copy of ItemsSource on each read, so adding to or removing from it
        /// changes nothing; Silverlight refuses such changes while ItemsSource is set.
        /// </summary>
        public IList Items => itemsSource == null ? new List<object>() : itemsSource.Cast<object>().ToList();
        public string DisplayMemberPath { get; set; }
        public object SelectedItem => selectedIndex < 0 ? null : Items[selectedIndex];
        public int SelectedIndex
        {
            get => selectedIndex;
            set
            {
                if (value < -1 || value >= Items.Count) throw new ArgumentOutOfRangeException(nameof(value));
                if (value == selectedIndex) return;
                selectedIndex = value;
                SelectionChanged?.Invoke(this, new SelectionChangedEventArgs());
            }
        }
        public event SelectionChangedEventHandler SelectionChanged;

        /// <summary>
        /// Does nothing here; the phone scrolls the list until the item shows.
        /// </summary>
        public void ScrollIntoView(object item) { }
    }

    public class Image : FrameworkElement
    {
        public ImageSource Source { get; set; }
        public Stretch Stretch { get; set; }
    }
}

namespace System.Windows.Shapes
{
    public class Rectangle : FrameworkElement
    {
        public Brush Fill { get; set; }
    }
}
