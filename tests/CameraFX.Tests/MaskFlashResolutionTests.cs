/*
 * Tests the mask overlay, the flash and resolution lists, and the back key on MainPage, mostly by
 * driving the app and reading printed controls or viewfinder pixels. Restart checks that the flash
 * and resolution choices are persisted. One unit test checks that EffectBasic forgets a cleared
 * mask when the frame size changes. Selected reads the shared overlay list by index and by its
 * entry's name property.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace CameraFX.Tests;

public class MaskFlashResolutionTests : PhoneTest
{
    /// <summary>What a white mask does to a pixel: each channel c becomes c*255>>8.</summary>
    static int WhiteMasked(int p) => p & unchecked((int)0xFF000000) | ((p >> 16 & 255) * 255 >> 8) << 16 | ((p >> 8 & 255) * 255 >> 8) << 8 | (p & 255) * 255 >> 8;

    /// <summary>The overlay list's selected index and the name it shows.</summary>
    string Selected() => phone.Get(() =>
    {
        var list = phone.Find<ListBox>("listBoxSelection");
        // Reads the name property by reflection, so the same helper works for flash, resolution
        // and other entry types.
        return list.SelectedIndex + " " + list.SelectedItem.GetType().GetProperty("name").GetValue(list.SelectedItem);
    });

    [Fact]
    public void MaskReachesTheFramesAndStaysAcrossEffectsUntilNone()
    {
        Start();
        phone.AppBar("Masks");
        // While the mask list is open, the app bar offers Effects in the place of Masks.
        Assert.Contains("app bar: Effects,", phone.Print());
        phone.Select("framesListbox", "Lomo");
        UntilPixel(320, 240, WhiteMasked(Scene(320, 240)), "masked frames");
        phone.AppBar("Effects");
        phone.Select("effectListbox", "Negative");
        // The mask stays on after the effect changes, so the expected pixel is the negative of the
        // scene, then masked.
        UntilPixel(320, 240, WhiteMasked(Scene(320, 240) ^ 0xFFFFFF), "masked negative frames");
        phone.AppBar("Masks");
        phone.Select("framesListbox", "None");
        UntilPixel(320, 240, Scene(320, 240) ^ 0xFFFFFF, "negative frames without mask");
    }

    [Fact]
    public void ANullMaskIsForgottenWhenTheFrameSizeChanges()
    {
        var effect = new EffectBasic();
        effect.setDimension(1, 1);
        var mask = new WriteableBitmap(1, 1);
        mask.Pixels[0] = unchecked((int)0xFF808080);
        effect.setAlphaFrame(mask);
        effect.setAlphaFrame(null);
        effect.setDimension(2, 1);
        // Both pixels come back unchanged, alpha 0x10 included, which shows no mask applies at the
        // new width.
        Assert.Equal(new[] { 0x10203040, 0x10203040 }, effect.processFrame(new[] { 0x10203040, 0x10203040 }));
    }

    [Fact]
    public void FlashChoiceReachesTheCameraAndSurvivesARestart()
    {
        Start();
        phone.AppBar("Flash");
        // The entries are listed in the order Auto, On, Off; index 0, Auto, is the initial choice.
        Assert.Equal(new[] { "Auto", "On", "Off" }, Element<ListBox>("listBoxSelection").Items.Cast<FlashModeEntry>().Select(f => f.name));
        Assert.Equal("0 Auto", Selected());
        phone.Tap("listBoxSelection", "Off");
        // Choosing an entry collapses the list.
        Assert.Equal(Visibility.Collapsed, phone.Get(() => phone.Page.FindName("listBoxSelection") as ListBox).Visibility);
        Restart();
        phone.AppBar("Flash");
        Assert.Equal("2 Off", Selected());
    }

    [Fact]
    public void ResolutionChoiceIsKeptAcrossARestart()
    {
        Start();
        phone.AppBar("Resolution");
        Assert.Equal("0 640 x 480", Selected());
        phone.Tap("listBoxSelection", "1280 x 960");
        Restart();
        phone.AppBar("Resolution");
        Assert.Equal("2 1280 x 960", Selected());
    }

    [Fact]
    public void BackKeyClosesAnOpenListInsteadOfLeaving()
    {
        Start();
        phone.AppBar("Resolution");
        phone.Back();
        // Back closes the list but leaves MainPage, and the app bar shows Masks again.
        Assert.DoesNotContain("list listBoxSelection", phone.Print());
        Assert.Contains("app bar: Masks,", phone.Print());
        Assert.Equal("MainPage", phone.Page.GetType().Name);
    }
}
