// Stand-in for the phone's runtime: navigation (System.Windows.Navigation, Microsoft.Phone.Controls),
// the shell (application service, app bar), tasks and XNA's picture library; only the members the
// app calls.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Shell;

namespace System.Windows.Navigation
{
    public class NavigationEventArgs : EventArgs
    {
        public NavigationEventArgs(Uri uri) { Uri = uri; }
        public Uri Uri { get; }
    }
    public delegate void NavigatedEventHandler(object sender, NavigationEventArgs e);

    public class NavigationFailedEventArgs : EventArgs
    {
        public NavigationFailedEventArgs(Uri uri, Exception exception) { Uri = uri; Exception = exception; }
        public Uri Uri { get; }
        public Exception Exception { get; }
    }
    public delegate void NavigationFailedEventHandler(object sender, NavigationFailedEventArgs e);

    public sealed class NavigationService
    {
        readonly Microsoft.Phone.Controls.PhoneApplicationFrame frame;
        internal NavigationService(Microsoft.Phone.Controls.PhoneApplicationFrame frame) { this.frame = frame; }
        public bool Navigate(Uri source) => frame.Navigate(source);
        public void GoBack() => frame.GoBack();
    }
}

namespace Microsoft.Phone.Controls
{
    public enum SupportedPageOrientation { Portrait, Landscape, PortraitOrLandscape }
    public enum PageOrientation { None, Portrait, Landscape, PortraitUp, PortraitDown, LandscapeLeft, LandscapeRight }

    public class PhoneApplicationPage : Page
    {
        internal Uri uri;

        public SupportedPageOrientation SupportedOrientations { get; set; }
        public PageOrientation Orientation { get; set; }
        public ApplicationBar ApplicationBar { get; set; }
        public NavigationService NavigationService { get; internal set; }

        protected virtual void OnNavigatedTo(NavigationEventArgs e) { }
        protected virtual void OnNavigatedFrom(NavigationEventArgs e) { }
        protected virtual void OnBackKeyPress(CancelEventArgs e) { }

        internal void NavigatedTo(NavigationEventArgs e) => OnNavigatedTo(e);
        internal void NavigatedFrom(NavigationEventArgs e) => OnNavigatedFrom(e);
        internal void BackKeyPress(CancelEventArgs e) => OnBackKeyPress(e);
    }

    /// <summary>
    /// Loads the page a URI names (the class its XAML's x:Class gives) and keeps the back stack;
    /// navigation runs on the UI thread after the caller's work, as on the phone.
    /// </summary>
    public class PhoneApplicationFrame : ContentControl
    {
        readonly Stack<PhoneApplicationPage> backStack = new Stack<PhoneApplicationPage>();

        public event NavigatedEventHandler Navigated;
        public event NavigationFailedEventHandler NavigationFailed;

        public bool Navigate(Uri source)
        {
            Dispatcher.BeginInvoke(() =>
            {
                PhoneApplicationPage page;
                try
                {
                    var assembly = Application.Current.GetType().Assembly;
                    var root = Xaml.Read(assembly, source.OriginalString.TrimStart('/'));
                    var type = assembly.GetType(root.Attribute(Xaml.X + "Class").Value, true);
                    page = (PhoneApplicationPage)Activator.CreateInstance(type);
                }
                catch (Exception e)
                {
                    Console.WriteLine("navigation failed: " + source + ": " + (e.InnerException ?? e).Message);
                    NavigationFailed?.Invoke(this, new NavigationFailedEventArgs(source, e));
                    return;
                }
                page.uri = source;
                page.NavigationService = new NavigationService(this);
                if (Content is PhoneApplicationPage old)
                {
                    old.NavigatedFrom(new NavigationEventArgs(source));
                    backStack.Push(old);
                }
                Show(page);
            });
            // The stub returns true at once. The page is looked up later, on the UI thread, and a
            // failed lookup shows up only as NavigationFailed.
            return true;
        }

        public void GoBack()
        {
            Dispatcher.BeginInvoke(() =>
            {
                var page = backStack.Pop();
                ((PhoneApplicationPage)Content).NavigatedFrom(new NavigationEventArgs(page.uri));
                Show(page);
            });
        }

        void Show(PhoneApplicationPage page)
        {
            Content = page;
            Console.WriteLine("navigated to " + page.uri);
            var e = new NavigationEventArgs(page.uri);
            page.NavigatedTo(e);
            Navigated?.Invoke(this, e);
            page.RaiseLoaded();
        }

        /// <summary>Host input: the hardware back key; on the first page it leaves the app.</summary>
        public void PressBackKey()
        {
            Dispatcher.BeginInvoke(() =>
            {
                var e = new CancelEventArgs();
                ((PhoneApplicationPage)Content).BackKeyPress(e);
                if (e.Cancel) return;
                if (backStack.Count > 0) GoBack();
                else Close();
            });
        }

        /// <summary>Host: the app closes; the page is left and Closing is raised. Content is then null.</summary>
        public void Close()
        {
            if (Content is PhoneApplicationPage page)
                page.NavigatedFrom(new NavigationEventArgs(null));
            Content = null;
            PhoneApplicationService.Current?.RaiseClosing();
            Console.WriteLine("app closed");
        }
    }

    /// <summary>Fetches the page through the phone's web stack (GET, following redirects) and prints each address.</summary>
    public class WebBrowser : Control
    {
        public bool IsScriptEnabled { get; set; }
        public Uri Source { get; private set; }

        /// <summary>
        /// Unlike the phone's control, this renders nothing, runs no script (IsScriptEnabled is
        /// only stored) and blocks the caller. It makes plain requests, follows at most ten
        /// redirects, and prints a network error instead of raising a navigation event.
        /// </summary>
        public void Navigate(Uri uri)
        {
            try
            {
                for (int hop = 0; hop < 10; hop++)
                {
                    Console.WriteLine("browser: " + uri);
                    Source = uri;
                    var request = (HttpWebRequest)WebRequest.Create(uri);
                    request.AllowAutoRedirect = false;
                    string location;
                    using (var response = (HttpWebResponse)request.GetResponse())
                        location = (int)response.StatusCode / 100 == 3 ? response.Headers["Location"] : null;
                    if (location == null) return;
                    uri = new Uri(uri, location);
                }
            }
            catch (WebException e)
            {
                Console.WriteLine("browser: " + e.Message);
            }
        }
    }
}

namespace Microsoft.Phone.Shell
{
    public enum IdleDetectionMode { Enabled, Disabled }

    public class LaunchingEventArgs : EventArgs { }
    public class ActivatedEventArgs : EventArgs { }
    public class DeactivatedEventArgs : EventArgs { }
    public class ClosingEventArgs : EventArgs { }

    public class PhoneApplicationService
    {
        public PhoneApplicationService() { Current = this; }

        public static PhoneApplicationService Current { get; private set; }
        public IdleDetectionMode UserIdleDetectionMode { get; set; }

        public event EventHandler<LaunchingEventArgs> Launching;
        public event EventHandler<ActivatedEventArgs> Activated;
        public event EventHandler<DeactivatedEventArgs> Deactivated;
        public event EventHandler<ClosingEventArgs> Closing;

        /// <summary>Host: the app is started.</summary>
        public void RaiseLaunching() => Launching?.Invoke(this, new LaunchingEventArgs());
        internal void RaiseClosing() => Closing?.Invoke(this, new ClosingEventArgs());
    }

    public class ApplicationBar
    {
        public bool IsVisible { get; set; } = true;
        public bool IsMenuEnabled { get; set; } = true;
        public List<object> Buttons { get; } = new List<object>();
        public List<object> MenuItems { get; } = new List<object>();
    }

    public class ApplicationBarMenuItem
    {
        public string Text { get; set; }
        public bool IsEnabled { get; set; } = true;
        public event EventHandler Click;

        /// <summary>Host input: a press of the item.</summary>
        public void PerformClick() => Click?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Here the icon button derives from the menu item. On the phone they are separate classes that
    /// share the IApplicationBarMenuItem interface.
    /// </summary>
    public class ApplicationBarIconButton : ApplicationBarMenuItem
    {
        public ApplicationBarIconButton() { }
        public ApplicationBarIconButton(Uri iconUri) { IconUri = iconUri; }
        public Uri IconUri { get; set; }
    }
}

namespace Microsoft.Phone.Tasks
{
    public class WebBrowserTask
    {
        public Uri Uri { get; set; }
        /// <summary>
        /// This only prints the address. The phone's task opens the browser app and sends this app
        /// to the background.
        /// </summary>
        public void Show() => Console.WriteLine("browser task: " + Uri);
    }
}

namespace Microsoft.Xna.Framework.Media
{
    /// <summary>Saves into the pictures folder (CAMERAFX_PICTURES, default "Pictures" under the working folder).</summary>
    public class MediaLibrary : IDisposable
    {
        public void Dispose() { }

        /// <summary>
        /// XNA's MediaLibrary adds the image to the phone's picture library and returns the new
        /// Picture. This writes a plain file and returns nothing, and a file of the same name is
        /// overwritten.
        /// </summary>
        public void SavePicture(string name, Stream source)
        {
            string folder = Environment.GetEnvironmentVariable("CAMERAFX_PICTURES") ?? "Pictures";
            Directory.CreateDirectory(folder);
            string path = Path.GetFullPath(Path.Combine(folder, name));
            using (var file = File.Create(path))
                source.CopyTo(file);
            Console.WriteLine("saved picture: " + path);
        }
    }
}
