/*
 * Tests the effect classes directly through Run, which sizes the effect, optionally gives it a 1x1
 * grey mask and processes a small frame of packed ARGB ints. Expected pixels are built with Argb,
 * and single pixels are read as p[row * width + column]. The last test goes through the app
 * instead, selecting an effect in the list and waiting for the viewfinder to change.
 */
using System.Windows.Media.Imaging;

namespace CameraFX.Tests;

public class EffectTests : PhoneTest
{
    /// <summary>
    /// Alpha 128 or more sets the sign bit, so opaque pixels are negative ints; equality checks
    /// still compare all 32 bits.
    /// </summary>
    static int Argb(int a, int r, int g, int b) => a << 24 | r << 16 | g << 8 | b;

    /// <summary>
    /// The mask is set only after setDimension. A mask of -1, the default, leaves the effect
    /// unmasked; 0..255 becomes the grey level of a 1x1 mask bitmap.
    /// </summary>
    static int[] Run(EffectBasic effect, int w, int h, int[] frame, int mask = -1)
    {
        effect.setDimension(w, h);
        if (mask >= 0)
        {
            var m = new WriteableBitmap(1, 1);
            m.Pixels[0] = Argb(255, mask, mask, mask);
            effect.setAlphaFrame(m);
        }
        return effect.processFrame(frame);
    }

    /// <summary>A 7x3 frame, columns 0..2 black, 3..4 gray 100, 5..6 black: flat, rising and falling edges.</summary>
    static int[] Bump() => Enumerable.Range(0, 21).Select(i => i % 7 is 3 or 4 ? Argb(255, 100, 100, 100) : Argb(255, 0, 0, 0)).ToArray();

    [Fact]
    public void BlueOnlyKeepsBlueAndAlphaUnderTheMask()
    {
        // With mask 128, blue 50 becomes 50 * 128 >> 8 = 25 and 255 becomes 127. Red and green
        // drop to 0, and each alpha is kept.
        var p = Run(new EffectBlueonly(), 2, 1, new[] { Argb(0x80, 200, 100, 50), Argb(255, 1, 2, 255) }, mask: 128);
        Assert.Equal(new[] { Argb(0x80, 0, 0, 25), Argb(255, 0, 0, 127) }, p);
    }

    [Fact]
    public void BlackAndWhiteSplitsAtTheMiddleBrightness()
    {
        // The last two pixels differ only by one in red, which pins the threshold between them.
        var p = Run(new EffectBlackAndWhite(), 4, 1, new[] { Argb(255, 200, 100, 50), Argb(255, 200, 200, 50), Argb(255, 127, 128, 128), Argb(255, 128, 128, 128) });
        Assert.Equal(new[] { Argb(255, 0, 0, 0), Argb(255, 255, 255, 255), Argb(255, 0, 0, 0), Argb(255, 255, 255, 255) }, p);
    }

    [Fact]
    public void EdgeDetectTurnsFlatBlackAndEdgesLight()
    {
        // p[7 + x] reads column x of row 1, the middle row of the 7x3 frame.
        var p = Run(new EffectEdgeDetect(), 7, 3, Bump());
        Assert.Equal(Argb(255, 0, 0, 0), p[7 + 1]);
        Assert.Equal(Argb(255, 0, 0, 0), p[7 + 2]);
        Assert.Equal(Argb(255, 255, 255, 255), p[7 + 3]);
        Assert.Equal(Argb(255, 255, 255, 255), p[7 + 4]);
    }

    [Fact]
    public void EmbossTurnsFlatGrayRisingLightFallingDark()
    {
        var p = Run(new EffectEmboss(), 7, 3, Bump());
        Assert.Equal(Argb(255, 127, 127, 127), p[7 + 1]);
        Assert.Equal(Argb(255, 255, 255, 255), p[7 + 3]);
        Assert.Equal(Argb(255, 0, 0, 0), p[7 + 4]);
    }

    [Fact]
    public void ExtractColorKeepsClearlyRedPixelsOnly()
    {
        var p = Run(new EffectExtractColor(), 3, 1, new[] { Argb(255, 200, 100, 50), Argb(255, 150, 100, 50), Argb(255, 50, 100, 200) });
        // The first pixel is returned unchanged. The other two become grey, so a red lead of 50
        // over green is not enough to be kept.
        Assert.Equal(new[] { Argb(255, 200, 100, 50), Argb(255, 91, 91, 91), Argb(255, 124, 124, 124) }, p);
    }

    [Theory]
    [InlineData(1, 240, 105, 40)]
    [InlineData(2, 170, 100, 70)]
    [InlineData(3, 188, 105, 60)]
    public void FilmLooksTreatEachChannel(int film, int r, int g, int b)
    {
        // Builds EffectFilm1, 2 or 3 by name from the assembly that holds EffectBasic. The
        // half-transparent first pixel shows that alpha 0x80 passes through unchanged.
        var effect = (EffectBasic)Activator.CreateInstance(typeof(EffectBasic).Assembly.GetType("CameraFX.EffectFilm" + film));
        var p = Run(effect, 2, 1, new[] { Argb(0x80, 200, 100, 50), Argb(255, 255, 255, 255) });
        Assert.Equal(Argb(0x80, r, g, b), p[0]);
        Assert.All(new[] { p[1] >> 16 & 255, p[1] >> 8 & 255, p[1] & 255 }, c => Assert.InRange(c, 0, 255));
    }

    [Fact]
    public void FisheyeSamplesTheCornerWhereItLeavesTheFrameOnTheRight()
    {
        // Each pixel encodes its own index i in green (i >> 8) and blue (i & 255), so an output
        // pixel shows which source it came from. The clone leaves frame untouched for the
        // comparison.
        var frame = Enumerable.Range(0, 20 * 18).Select(i => Argb(255, 0, i >> 8, i & 255)).ToArray();
        var p = Run(new EffectSphere(), 20, 18, (int[])frame.Clone());
        // (19,16) maps to x 20.3, right of the 20 columns: it takes pixel (0,0), not column 0 of row 16.
        Assert.Equal(frame[0], p[16 * 20 + 19]);
    }

    [Fact]
    public void GrayWeighsGreenThenRedThenBlue()
    {
        var p = Run(new EffectGray(), 2, 1, new[] { Argb(255, 200, 100, 50), Argb(255, 50, 100, 200) });
        Assert.Equal(new[] { Argb(255, 124, 124, 124), Argb(255, 96, 96, 96) }, p);
    }

    [Fact]
    public void TwirlOffsetTableDrawsEveryPixelFromInsideTheFrame()
    {
        var twirl = new EffectTwirl();
        // An all-zero frame fills the twirl's buffers; drawOffsetBuffer then draws through the
        // offset table into drawn.
        Run(twirl, 240, 120, new int[240 * 120]);
        var drawn = new int[240 * 120];
        twirl.drawOffsetBuffer(ref drawn);
        // The colour buffers are empty, so a source inside the frame draws opaque black and one outside draws 0.
        Assert.All(drawn, c => Assert.Equal(unchecked((int)0xFF000000), c));
    }

    [Fact]
    public void SelectingAnEffectChangesTheViewfinderFrames()
    {
        Start();
        UntilPixel(320, 240, Scene(320, 240), "frames without effect");
        phone.Select("effectListbox", "Blue only");
        // Blue only keeps alpha and blue, so the masked scene pixel is the expected frame.
        UntilPixel(320, 240, Scene(320, 240) & unchecked((int)0xFF0000FF), "blue-only frames");
    }
}
