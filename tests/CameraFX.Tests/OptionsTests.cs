/*
 * Tests the Options panel that some effects offer. It reads the panel back from the page's printed
 * controls, compares viewfinder pixels with the gradient scene, and checks that values survive
 * Restart. A slider can act at once or only on Apply, and a text box falls back to a default when
 * its input is not a number. JitterStaysWithinItsCentredRange tests EffectRandomJitter directly,
 * with its degree placed in application settings first.
 */
using System.Windows.Controls;

namespace CameraFX.Tests;

public class OptionsTests : PhoneTest
{
    /// <summary>
    /// The app bar prints "Options," only while the current effect has options.
    /// </summary>
    bool OptionsEnabled() => phone.Print().Contains("Options,");

    /// <summary>The options panel's controls as the page prints them.</summary>
    string Panel() => string.Join("|", phone.Print().Split('\n').Where(l => l.StartsWith("text:") && !l.Contains("Loading")
        || l.StartsWith("slider") || l.StartsWith("textbox") || l.StartsWith("checkbox")));

    /// <summary>
    /// Any difference from the plain scene at either of two neighbouring pixels counts as jitter.
    /// </summary>
    bool Jittered() => Pixel(320, 240) != Scene(320, 240) || Pixel(321, 240) != Scene(321, 240);

    void UntilPanel(string panel) => Until(() => Panel() == panel, "the panel " + panel);

    [Fact]
    public void ImmediateSliderChangesTheFramesAndIsKeptAsItsType()
    {
        Start();
        // No effect with options is selected at start, so Options is off.
        Assert.False(OptionsEnabled());
        phone.Select("effectListbox", "Sepia");
        Until(OptionsEnabled, "Options enabled for Sepia");
        phone.AppBar("Options");
        UntilPanel("text: Depth:|slider: 10 (0..100)");
        phone.Select("effectListbox", "Posterize");
        UntilPanel("text: Number levels:|slider: 2 (1..5)");
        phone.Slider("1", 1);
        // Two levels: every channel snaps to 0 or 128.
        UntilPixel(330, 250, unchecked((int)0xFF808080), "frames with two levels");
        Restart();
        // After Restart the slider shows 1 again, so the value was stored and read back.
        Assert.Equal("text: Number levels:|slider: 1 (1..5)", Panel());
        UntilPixel(330, 250, unchecked((int)0xFF808080), "two levels after the restart");
    }

    [Fact]
    public void SliderWithApplyActsOnApply()
    {
        Start();
        phone.Select("effectListbox", "Jitter");
        phone.AppBar("Options");
        UntilPanel("text: Degree:|slider: 5 (1..360)");
        Until(Jittered, "jittered frames");
        phone.Slider("1", 1);
        // Gives frames time to change, so the next assert shows the slider alone changed nothing.
        Thread.Sleep(200);
        Assert.True(Jittered(), "the slider alone changes nothing");
        phone.Click("Apply");
        Until(() => !Jittered(), "frames without jitter at degree 1");
        Restart();
        Assert.Contains("slider: 1 (1..360)", Panel());
        Until(() => !Jittered(), "degree 1 after the restart");
    }

    [Fact]
    public void JitterStaysWithinItsCentredRange()
    {
        // The degree is stored before the effect is built, so the new EffectRandomJitter runs at
        // degree 5.
        MainPage.saveValueToIsolatedStore(System.IO.IsolatedStorage.IsolatedStorageSettings.ApplicationSettings, "jitter_degree", 5);
        var jitter = new EffectRandomJitter();
        jitter.setDimension(40, 40);
        // Each input pixel holds its own index, so p[i] is the source index; % 40 and / 40 give
        // its column and row.
        var p = jitter.processFrame(Enumerable.Range(0, 1600).ToArray());
        var dx = Enumerable.Range(0, 1600).Select(i => p[i] % 40 - i % 40).ToList();
        var dy = Enumerable.Range(0, 1600).Select(i => p[i] / 40 - i / 40).ToList();
        // Degree 5 allows shifts of -2..2. The two Contains checks show the range is reached at
        // both ends, not just respected.
        Assert.All(dx.Concat(dy), d => Assert.InRange(d, -2, 2));
        Assert.Contains(-2, dx);
        Assert.Contains(2, dy);
    }

    [Fact]
    public void PixelateTakesOffsetAndGridOnApplyAndFallsBackTo15()
    {
        Start();
        phone.Select("effectListbox", "Pixelate");
        phone.AppBar("Options");
        UntilPanel("text: Pixel offset:|textbox : 15|checkbox Show grid: off");
        phone.Text("1", "30");
        phone.Check("1", true);
        phone.Click("Apply");
        // 30-pixel blocks sample the next block's corner; a block's first column is a grid line from column 0.
        UntilPixel(45, 245, Scene(60, 270), "30-pixel blocks");
        // A 30-pixel block covers x 30..59 and y 240..269 and samples (60, 270), so its last pixel
        // matches too.
        Assert.Equal(Scene(60, 270), Pixel(59, 269));
        Assert.Equal(Scene(0, 270), Pixel(30, 245));
        phone.Text("1", "not a number");
        phone.Click("Apply");
        // The text does not parse, so the offset falls back to 15. The block x 15..29, y 240..254
        // samples (30, 255).
        UntilPixel(20, 245, Scene(30, 255), "15-pixel blocks");
        Restart();
        // The text box shows 15 after Restart, and the grid setting from Apply is kept.
        Assert.Equal("text: Pixel offset:|textbox : 15|checkbox Show grid: on", Panel());
        UntilPixel(20, 245, Scene(30, 255), "15-pixel blocks after the restart");
    }
}
