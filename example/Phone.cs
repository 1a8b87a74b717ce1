// The phone's part: starts the app on the phone stand-in's UI thread and turns input into the
// phone's events. The example's commands and the tests both drive the app through it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CameraFX;
using Microsoft.Devices;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;

namespace Example
{
    /// <summary>
    /// Every member that touches the app goes through Run, so the work happens on the dispatcher's
    /// thread while the caller waits.
    /// </summary>
    public class Phone
    {
        public App App { get; private set; }
        /// <summary>
        /// Null before Start and whenever the frame's content is not a PhoneApplicationPage;
        /// Program stops reading input once it is.
        /// </summary>
        public PhoneApplicationPage Page => App?.RootFrame.Content as PhoneApplicationPage;

        /// <summary>Creates the app, raises Launching and opens MainPage.</summary>
        public void Start()
        {
            Run(() =>
            {
                App = new App();
                PhoneApplicationService.Current.RaiseLaunching();
                App.RootFrame.Navigate(new Uri("/MainPage.xaml", UriKind.Relative));
            });
            // A second, empty round trip gives work the navigation left on the dispatcher a chance
            // to run before Start returns.
            Run(() => { });
        }

        /// <summary>Leaves the page and raises Closing.</summary>
        public void Quit() => Run(() => App.RootFrame.Close());

        /// <summary>Runs the action on the UI thread; waits until it is done or a message box waits for an answer.</summary>
        public void Run(Action action)
        {
            // On the UI thread the action runs inline; posting it and waiting would block the very
            // thread that has to run it.
            if (Deployment.Current.Dispatcher.CheckAccess())
            {
                action();
                return;
            }
            Exception error = null;
            var done = new ManualResetEventSlim();
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                try { action(); }
                catch (Exception e) { error = e; }
                finally { done.Set(); }
            });
            // Polls every 10 ms. While a message box shows, the action waits on it, so Run returns
            // early and the box can be answered through Answer.
            while (!done.Wait(10))
                if (MessageBox.Showing != null) return;
            if (error != null) throw error;
        }

        /// <summary>
        /// If Run returns early because a message box shows, the read has not finished and
        /// default(T) comes back.
        /// </summary>
        public T Get<T>(Func<T> read)
        {
            T value = default;
            Run(() => value = read());
            return value;
        }

        /// <summary>The visible elements of the current page, in tree order.</summary>
        public IEnumerable<FrameworkElement> Elements() => Visible(Page);

        /// <summary>
        /// Depth-first, parent before children. A collapsed element cuts off its whole subtree;
        /// non-FrameworkElement nodes are not yielded, but their children are.
        /// </summary>
        static IEnumerable<FrameworkElement> Visible(DependencyObject o)
        {
            if (o is UIElement u && u.Visibility == Visibility.Collapsed) yield break;
            if (o is FrameworkElement f) yield return f;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(o); i++)
                foreach (var e in Visible(VisualTreeHelper.GetChild(o, i))) yield return e;
        }

        /// <summary>An element by x:Name, by its content ("Apply"), or by kind and order ("2" is the second).</summary>
        public T Find<T>(string key) where T : FrameworkElement
        {
            var all = Elements().OfType<T>().ToList();
            // A numeric key is a 1-based position, so "2" is the second visible T; "0" or a number
            // past the count throws from the list indexer.
            if (int.TryParse(key, out int n)) return all[n - 1];
            // Among duplicates the first in tree order wins; content that is not a string matches
            // only by name or position.
            return all.FirstOrDefault(e => e.Name == key || (e as ContentControl)?.Content as string == key)
                ?? throw new InvalidOperationException("no visible " + typeof(T).Name + " " + key);
        }

        /// <summary>
        /// Without a DisplayMemberPath the item's ToString is shown; with one, that property is
        /// read by reflection.
        /// </summary>
        static string Shown(ListBox list, object item) => list.DisplayMemberPath == null ? item.ToString()
            : Convert.ToString(item.GetType().GetProperty(list.DisplayMemberPath).GetValue(item));

        /// <summary>A list item by index or by the text it shows.</summary>
        static int IndexOf(ListBox list, string item) => int.TryParse(item, out int i) ? i
            : list.Items.Cast<object>().ToList().FindIndex(o => Shown(list, o) == item);

        /// <summary>
        /// Here the item is a 0-based index or shown text: "select 1 0" picks the first item of the
        /// first visible list. Text matching no item gives -1, clearing the selection.
        /// </summary>
        public void Select(string list, string item) => Run(() => { var l = Find<ListBox>(list); l.SelectedIndex = IndexOf(l, item); });

        public void Tap(string list, string item) => Run(() =>
        {
            var l = Find<ListBox>(list);
            if (item != null) l.SelectedIndex = IndexOf(l, item);
            l.PerformTap();
        });

        public void Click(string button) => Run(() => Find<Button>(button).PerformClick());
        public void Slider(string slider, double value) => Run(() => Find<Slider>(slider).Value = value);
        public void Text(string textBox, string text) => Run(() => Find<TextBox>(textBox).Text = text);
        public void Check(string checkBox, bool on) => Run(() => Find<CheckBox>(checkBox).IsChecked = on);

        /// <summary>An app bar button or menu item by its text.</summary>
        public void AppBar(string text) => Run(() =>
        {
            var bar = Page.ApplicationBar;
            if (bar == null || !bar.IsVisible) throw new InvalidOperationException("no app bar shown");
            // Buttons and menu items are searched as one sequence, buttons first; the first
            // enabled item with exactly this text is clicked, and none matching makes First throw.
            bar.Buttons.Concat(bar.MenuItems).Cast<ApplicationBarMenuItem>()
                .First(b => b.Text == text && b.IsEnabled).PerformClick();
        });

        public void Shutter(string press) => Run(() =>
        {
            if (press == "half") CameraButtons.PressHalf();
            else if (press == "full") CameraButtons.PressFull();
            else CameraButtons.Release();
        });

        public void Back() => Run(() => App.RootFrame.PressBackKey());

        /// <summary>
        /// Called straight from the caller's thread rather than through Run, since the UI thread is
        /// held by the waiting box until an answer arrives.
        /// </summary>
        public void Answer(bool ok) => MessageBox.Answer(ok ? MessageBoxResult.OK : MessageBoxResult.Cancel);

        /// <summary>The bitmap the page shows (the viewfinder on MainPage, the photo on the preview page).</summary>
        public WriteableBitmap Image() => Get(() => Elements().OfType<Image>().Select(i => i.Source).OfType<WriteableBitmap>().FirstOrDefault());

        public void SavePng(string file)
        {
            // The bitmap is looked up through Get; a page without one fails before the file is
            // created.
            var b = Image() ?? throw new InvalidOperationException("the page shows no image");
            using (var stream = File.Create(file))
                Get(() => { Codec.EncodePng(b.Pixels, b.PixelWidth, b.PixelHeight, stream); return 0; });
            Console.WriteLine("wrote " + Path.GetFullPath(file));
        }

        /// <summary>What the page shows: texts, lists, buttons, controls, images and the app bar.</summary>
        public string Print() => MessageBox.Showing != null ? "message box: " + MessageBox.Showing + "\n" : Get(() =>
        {
            var s = new StringBuilder("page " + Page?.GetType().Name + "\n");
            foreach (var e in Elements())
            {
                // Element kinds not listed print nothing. Elements also descends into controls'
                // own children, so text inside a button can print as its own line.
                switch (e)
                {
                    case TextBlock t: s.AppendLine("text: " + t.Text); break;
                    case TextBox t: s.AppendLine("textbox " + e.Name + ": " + t.Text); break;
                    case CheckBox c: s.AppendLine("checkbox " + c.Content + ": " + (c.IsChecked == true ? "on" : "off")); break;
                    case Button b: s.AppendLine("button " + b.Name + ": " + b.Content + (b.IsEnabled ? "" : " (disabled)")); break;
                    case Slider l: s.AppendLine("slider: " + l.Value + " (" + l.Minimum + ".." + l.Maximum + ")"); break;
                    case ProgressBar p: s.AppendLine("progress: " + p.Value); break;
                    case Image i when i.Source is BitmapSource b: s.AppendLine("image " + i.Name + ": " + b.PixelWidth + "x" + b.PixelHeight); break;
                    case WebBrowser w: s.AppendLine("browser: " + w.Source); break;
                    case ListBox l:
                        s.AppendLine("list " + l.Name + ":");
                        var items = l.Items;
                        for (int i = 0; i < items.Count; i++)
                            s.AppendLine("  " + i + (i == l.SelectedIndex ? " * " : "   ") + Shown(l, items[i]));
                        break;
                }
            }
            var bar = Page?.ApplicationBar;
            // Disabled app bar items are still listed, tagged, although AppBar never clicks them.
            if (bar != null && bar.IsVisible)
                s.AppendLine("app bar: " + string.Join(", ", bar.Buttons.Concat(bar.MenuItems).Cast<ApplicationBarMenuItem>()
                    .Select(b => b.Text + (b.IsEnabled ? "" : " (disabled)"))));
            return s.ToString();
        });
    }
}
