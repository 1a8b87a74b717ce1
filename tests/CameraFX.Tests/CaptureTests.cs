/*
 * Checks the photo path end to end. The constructor writes a 32x24 PNG of one colour into a
 * per-test temporary folder and points CAMERAFX_SCENE and CAMERAFX_PICTURES at it, so the
 * viewfinder shows that flat colour and saved pictures land in a folder the test can list. Each
 * test takes a photo with TakePhoto, then saves, deletes or presses back on the preview page, and
 * waits through UntilViewfinderAgain or Pictures. Dispose runs the base cleanup first, so the app
 * is closed before its folder is deleted.
 */
using System.Windows.Media.Imaging;

namespace CameraFX.Tests;

public class CaptureTests : PhoneTest
{
    readonly string folder = Path.Combine(Path.GetTempPath(), "camerafx-" + Guid.NewGuid().ToString("N"));
    const int Color = unchecked((int)0xFFC8783C); // (200, 120, 60)

    public CaptureTests()
    {
        Directory.CreateDirectory(folder);
        var scene = new WriteableBitmap(32, 24);
        Array.Fill(scene.Pixels, Color);
        using (var file = File.Create(Path.Combine(folder, "scene.png")))
            Codec.EncodePng(scene.Pixels, 32, 24, file);
        // This runs after the base constructor has cleared CAMERAFX_SCENE, so this scene applies,
        // and the PNG already exists when a test calls Start.
        Environment.SetEnvironmentVariable("CAMERAFX_SCENE", Path.Combine(folder, "scene.png"));
        Environment.SetEnvironmentVariable("CAMERAFX_PICTURES", Path.Combine(folder, "Pictures"));
    }

    public override void Dispose()
    {
        base.Dispose();
        Environment.SetEnvironmentVariable("CAMERAFX_PICTURES", null);
        Directory.Delete(folder, true);
    }

    /// <summary>
    /// Gives an empty array while the Pictures folder is absent, so Assert.Single and Length checks
    /// fail or pass instead of throwing.
    /// </summary>
    string[] Pictures() => Directory.Exists(Path.Combine(folder, "Pictures")) ? Directory.GetFiles(Path.Combine(folder, "Pictures")) : new string[0];

    /// <summary>Takes a photo from the viewfinder showing the given pixel; returns the viewfinder's bitmap.</summary>
    WriteableBitmap TakePhoto(int viewfinder)
    {
        // Waiting for the centre pixel makes sure the chosen effect is on the frames. The bitmap
        // is read before the shutter so that UntilViewfinderAgain can tell a new viewfinder bitmap
        // from this one.
        UntilPixel(320, 240, viewfinder, "the viewfinder");
        var bitmap = phone.Image();
        phone.Shutter("half");
        phone.Shutter("full");
        Until(() => phone.Page is Page1 && phone.Image() != null, "the preview page");
        return bitmap;
    }

    /// <summary>Back on MainPage with frames flowing into a new viewfinder bitmap.</summary>
    void UntilViewfinderAgain(WriteableBitmap old, int pixel) =>
        Until(() => phone.Page is MainPage && phone.Image() != old && Pixel(320, 240) == pixel, "frames flowing again");

    /// <summary>
    /// Compares only blue, green and red, each within 4, because the saved file is a JPEG; alpha is
    /// ignored. For (55, 135, 195), a saved red of 57 passes and 60 fails.
    /// </summary>
    static void AssertNear(int expected, int actual)
    {
        for (int shift = 0; shift < 24; shift += 8)
            Assert.InRange((actual >> shift & 255) - (expected >> shift & 255), -4, 4);
    }

    [Fact]
    public void PhotoAtTheChosenResolutionThroughTheEffectIsSavedThenASecondIsDeleted()
    {
        Start();
        phone.Select("effectListbox", "Negative");
        phone.AppBar("Resolution");
        phone.Tap("listBoxSelection", "1280 x 960");
        // Color ^ 0xFFFFFF flips the colour bytes and keeps alpha, giving the Negative effect's
        // pixel for this scene.
        var viewfinder = TakePhoto(Color ^ 0xFFFFFF);
        Assert.Equal(1280, phone.Image().PixelWidth);
        phone.Click("Save");
        UntilViewfinderAgain(viewfinder, Color ^ 0xFFFFFF);
        var saved = new WriteableBitmap(0, 0);
        using (var file = File.OpenRead(Assert.Single(Pictures())))
            saved.LoadJpeg(file);
        Assert.Equal((1280, 960), (saved.PixelWidth, saved.PixelHeight));
        // Index 480 * 1280 + 640 is pixel (640, 480), the centre of the 1280x960 picture.
        AssertNear(Color ^ 0xFFFFFF, saved.Pixels[480 * 1280 + 640]);
        viewfinder = TakePhoto(Color ^ 0xFFFFFF);
        phone.Click("Delete");
        UntilViewfinderAgain(viewfinder, Color ^ 0xFFFFFF);
        // Still one file: the deleted second photo was never written, and currentImage is cleared.
        Assert.Single(Pictures());
        Assert.Null(MainPage.currentImage);
    }

    [Fact]
    public void APictureThatCannotBeSavedStaysOnThePreview()
    {
        // A plain file named Pictures takes the place the pictures folder needs, so saving fails.
        File.WriteAllText(Path.Combine(folder, "Pictures"), "");
        Start();
        TakePhoto(Color);
        phone.Click("Save");
        Until(() => System.Windows.MessageBox.Showing != null, "the error message");
        phone.Answer(true);
        Assert.IsType<Page1>(phone.Page);
        Assert.NotNull(MainPage.currentImage);
    }

    [Fact]
    public void BackKeyOnThePreviewSaves()
    {
        Start();
        var viewfinder = TakePhoto(Color);
        phone.Back();
        UntilViewfinderAgain(viewfinder, Color);
        Until(() => Pictures().Length == 1, "the saved picture");
    }
}
