// Stand-in for the phone's runtime: the core of Silverlight's System.Windows (elements, application,
// message box, dispatcher), only the members the app calls. Plain, no rendering.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace System.Windows
{
    public enum Visibility { Visible, Collapsed }
    public enum HorizontalAlignment { Left, Center, Right, Stretch }
    public enum VerticalAlignment { Top, Center, Bottom, Stretch }
    public enum TextWrapping { NoWrap, Wrap }
    public enum GridUnitType { Auto, Pixel, Star }
    public enum MessageBoxButton { OK, OKCancel }
    public enum MessageBoxResult { None, OK, Cancel }

    public struct Thickness
    {
        public Thickness(double uniform) : this(uniform, uniform, uniform, uniform) { }
        public Thickness(double left, double top, double right, double bottom)
        {
            Left = left; Top = top; Right = right; Bottom = bottom;
        }
        public double Left { get; set; }
        public double Top { get; set; }
        public double Right { get; set; }
        public double Bottom { get; set; }
    }

    public struct GridLength
    {
        public GridLength(double value, GridUnitType type) { Value = value; GridUnitType = type; }
        public double Value { get; }
        public GridUnitType GridUnitType { get; }
    }

    public struct Size : IEquatable<Size>
    {
        public Size(double width, double height) { Width = width; Height = height; }
        public double Width { get; set; }
        public double Height { get; set; }
        public bool Equals(Size other) => Width == other.Width && Height == other.Height;
        public override bool Equals(object obj) => obj is Size s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(Width, Height);
        public static bool operator ==(Size a, Size b) => a.Equals(b);
        public static bool operator !=(Size a, Size b) => !a.Equals(b);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1}", Width, Height);
        public static Size Parse(string s)
        {
            var parts = s.Split(',');
            return new Size(double.Parse(parts[0], CultureInfo.InvariantCulture), double.Parse(parts[1], CultureInfo.InvariantCulture));
        }
    }

    public class RoutedEventArgs : EventArgs { }
    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public class RoutedPropertyChangedEventArgs<T> : RoutedEventArgs
    {
        public RoutedPropertyChangedEventArgs(T oldValue, T newValue) { OldValue = oldValue; NewValue = newValue; }
        public T OldValue { get; }
        public T NewValue { get; }
    }
    public delegate void RoutedPropertyChangedEventHandler<T>(object sender, RoutedPropertyChangedEventArgs<T> e);

    /// <summary>Every object of the tree; all share the one UI thread's dispatcher.</summary>
    public class DependencyObject
    {
        internal readonly Dictionary<string, object> attached = new Dictionary<string, object>();
        public Dispatcher Dispatcher => Deployment.Current.Dispatcher;
    }

    public class UIElement : DependencyObject
    {
        public Visibility Visibility { get; set; }
        public event EventHandler<GestureEventArgs> Tap;

        /// <summary>Host input: a finger tap on the element.</summary>
        public void PerformTap() => Tap?.Invoke(this, new GestureEventArgs());
    }

    public class FrameworkElement : UIElement
    {
        internal Dictionary<string, object> names;

        public string Name { get; set; }
        public double Width { get; set; } = double.NaN;
        public double Height { get; set; } = double.NaN;
        /// <summary>
        /// With no layout pass, the actual size is just the Width or Height that was set, or 0 when
        /// unset. On the phone it is the size that layout computed.
        /// </summary>
        public double ActualWidth => double.IsNaN(Width) ? 0 : Width;
        public double ActualHeight => double.IsNaN(Height) ? 0 : Height;
        public Thickness Margin { get; set; }
        public HorizontalAlignment HorizontalAlignment { get; set; }
        public VerticalAlignment VerticalAlignment { get; set; }
        public Style Style { get; set; }
        public event RoutedEventHandler Loaded;

        /// <summary>Looks the name up in the name scope its XAML registered.</summary>
        public object FindName(string name) => names != null && names.TryGetValue(name, out var o) ? o : null;

        internal void RaiseLoaded()
        {
            Loaded?.Invoke(this, new RoutedEventArgs());
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(this); i++)
                (VisualTreeHelper.GetChild(this, i) as FrameworkElement)?.RaiseLoaded();
        }
    }

    public class Style { }

    public sealed class ResourceDictionary : Dictionary<object, object> { }

    public class ApplicationUnhandledExceptionEventArgs : EventArgs
    {
        public ApplicationUnhandledExceptionEventArgs(Exception e) { ExceptionObject = e; }
        public Exception ExceptionObject { get; }
    }

    public class Application
    {
        public Application()
        {
            Current = this;
            System.Net.WebRouting.Register();
            // The theme resources the phone provides (dark theme).
            Resources["PhoneBackgroundColor"] = Colors.Black;
            Resources["PhoneForegroundBrush"] = new SolidColorBrush(Colors.White);
            Resources["PhoneFontFamilyNormal"] = new FontFamily("Segoe WP");
            Resources["PhoneFontSizeNormal"] = 20.0;
            Resources["PhoneTextNormalStyle"] = new Style();
            Resources["PhoneTextLargeStyle"] = new Style();
            Resources["PhoneTextTitle1Style"] = new Style();
        }

        public static Application Current { get; private set; }
        public ResourceDictionary Resources { get; } = new ResourceDictionary();
        public IList ApplicationLifetimeObjects { get; } = new List<object>();
        public SilverlightHost Host { get; } = new SilverlightHost();
        public UIElement RootVisual { get; set; }
        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;

        /// <summary>Reads the XAML embedded under the URI ("/Assembly;component/File.xaml") into the component.</summary>
        public static void LoadComponent(object component, Uri resourceLocator)
        {
            string path = resourceLocator.OriginalString;
            // Only the file part after ";component/" is used, and the XAML is read from the
            // component's own assembly. The phone would resolve the assembly named in the URI, but
            // this ignores it.
            string file = path.Substring(path.IndexOf(";component/", StringComparison.Ordinal) + ";component/".Length);
            Xaml.Load(component, Xaml.Read(component.GetType().Assembly, file));
        }

        internal void RaiseUnhandledException(Exception e)
        {
            Console.WriteLine("unhandled exception: " + e);
            UnhandledException?.Invoke(this, new ApplicationUnhandledExceptionEventArgs(e));
        }
    }

    public class Deployment
    {
        public static Deployment Current { get; } = new Deployment();
        public Dispatcher Dispatcher { get; } = new Dispatcher();
    }

    /// <summary>Prints caption and text and blocks until the host answers.</summary>
    public static class MessageBox
    {
        static readonly object gate = new object();
        static MessageBoxResult? answer;

        /// <summary>Caption and text of the box on screen, null when none is.</summary>
        public static string Showing { get; private set; }

        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button)
        {
            Console.WriteLine("message box [" + caption + "] " + messageBoxText.Replace("\n", " ") +
                (button == MessageBoxButton.OK ? "  (OK)" : "  (OK/Cancel)"));
            lock (gate)
            {
                answer = null;
                Showing = caption + ": " + messageBoxText;
                while (answer == null) Monitor.Wait(gate);
                return button == MessageBoxButton.OK ? MessageBoxResult.OK : answer.Value;
            }
        }

        /// <summary>Host input: the button pressed in the box on screen.</summary>
        public static void Answer(MessageBoxResult result)
        {
            lock (gate)
            {
                if (Showing == null) throw new InvalidOperationException("no message box shown");
                Showing = null;
                answer = result;
                Monitor.PulseAll(gate);
            }
        }
    }
}

namespace System.Windows.Interop
{
    public class SilverlightHost
    {
        public Settings Settings { get; } = new Settings();
    }

    public class Settings
    {
        public bool EnableFrameRateCounter { get; set; }
    }
}

namespace System.Windows.Threading
{
    /// <summary>The one UI thread: runs all queued work in order.</summary>
    public class Dispatcher
    {
        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        readonly Thread thread;

        internal Dispatcher()
        {
            thread = new Thread(Run) { IsBackground = true, Name = "UI thread" };
            thread.Start();
        }

        public bool CheckAccess() => Thread.CurrentThread == thread;

        /// <summary>
        /// This returns nothing, where Silverlight's BeginInvoke returns a DispatcherOperation.
        /// </summary>
        public void BeginInvoke(Action a) => queue.Add(a);

        void Run()
        {
            foreach (var a in queue.GetConsumingEnumerable())
            {
                try { a(); }
                catch (Exception e)
                {
                    // The exception is reported and the loop goes on with the next queued action.
                    // The args here have no Handled flag, while on the phone an exception left
                    // unhandled ends the app.
                    if (Application.Current != null) Application.Current.RaiseUnhandledException(e);
                    else Console.WriteLine("unhandled exception: " + e);
                }
            }
        }
    }
}

namespace System.Windows.Input
{
    public class GestureEventArgs : RoutedEventArgs
    {
        public bool Handled { get; set; }
    }

    public enum InputScopeNameValue { Default, Number, TelephoneNumber, Text }

    public class InputScopeName
    {
        public InputScopeNameValue NameValue { get; set; }
    }

    public class InputScope
    {
        public List<InputScopeName> Names { get; } = new List<InputScopeName>();
    }
}
