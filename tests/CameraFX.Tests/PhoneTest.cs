using System.IO.IsolatedStorage;
using System.Windows.Media.Imaging;
using Example;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CameraFX.Tests;

/// <summary>Drives the app as the example does, on a fresh isolated store, with the camera's gradient scene.</summary>
public abstract class PhoneTest : IDisposable
{
    protected Phone phone = new Phone();

    protected PhoneTest()
    {
        Environment.SetEnvironmentVariable("CAMERAFX_SCENE", null);
        using var store = IsolatedStorageFile.GetUserStoreForApplication();
        foreach (var file in store.GetFileNames()) store.DeleteFile(file);
        MainPage.currentImage = null;
    }

    public virtual void Dispose()
    {
        // A message box left open would hold the UI thread the next test runs on.
        while (System.Windows.MessageBox.Showing != null) phone.Answer(false);
        if (phone.Page != null) phone.Quit();
    }

    /// <summary>Starts the app and waits for the viewfinder to run, as a user would before doing more.</summary>
    protected void Start()
    {
        phone.Start();
        Until(() => Pixel(320, 240) != 0, "the viewfinder running");
    }

    protected void Restart()
    {
        phone.Quit();
        phone = new Phone();
        Start();
    }

    protected static void Until(Func<bool> condition, string what, int seconds = 10)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("waited for " + what);
            Thread.Sleep(20);
        }
    }

    /// <summary>The camera stand-in's gradient scene at preview size.</summary>
    protected static int Scene(int x, int y) => unchecked((int)0xFF000080) | (x * 255 / 639) << 16 | (y * 255 / 479) << 8;

    /// <summary>The viewfinder pixel (x, y) of the page's image.</summary>
    protected int Pixel(int x, int y) => phone.Get(() => phone.Image() is WriteableBitmap b && b.PixelWidth > x ? b.Pixels[y * b.PixelWidth + x] : 0);

    protected void UntilPixel(int x, int y, int expected, string what)
    {
        try { Until(() => Pixel(x, y) == expected, what); }
        catch (TimeoutException) { Assert.Equal(expected.ToString("x8"), Pixel(x, y).ToString("x8")); }
    }

    protected T Element<T>(string name) where T : System.Windows.FrameworkElement => phone.Get(() => phone.Find<T>(name));
}
