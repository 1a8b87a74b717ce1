/*
 * Checks the app's start: the MainPage list of effects, the unfiltered viewfinder, the remembered
 * effect after Restart, and the about box reached from an app bar button.
 */
using System.Windows.Controls;

namespace CameraFX.Tests;

public class StartTests : PhoneTest
{
    [Fact]
    public void StartShowsTheSceneThroughTheSelectedEffect()
    {
        Start();
        Assert.Equal("MainPage", phone.Page.GetType().Name);
        // The effect list holds 36 entries.
        Assert.Equal(36, Element<ListBox>("effectListbox").Items.Count);
        UntilPixel(320, 240, Scene(320, 240), "a frame of the scene in effectImage");
        Assert.Contains("image effectImage: 640x480", phone.Print());
    }

    [Fact]
    public void ChosenEffectSurvivesARestart()
    {
        Start();
        phone.Select("effectListbox", "Negative");
        Restart();
        // Negative is at index 24 and is selected again after Restart.
        Assert.Equal(24, Element<ListBox>("effectListbox").SelectedIndex);
        UntilPixel(320, 240, Scene(320, 240) ^ 0x00FFFFFF, "negative frames after the restart");
    }

    [Fact]
    public void XamlEventAttributeReachesItsHandler()
    {
        Start();
        phone.AppBar("Info");
        Until(() => System.Windows.MessageBox.Showing != null, "the about box");
        Assert.Contains("CameraFX 1.0", System.Windows.MessageBox.Showing);
        phone.Answer(true);
    }
}
