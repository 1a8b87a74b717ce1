/*
 * Tests the upload page against a local web server. The constructor picks a free loopback port,
 * starts Server there with a per-test folder, and publishes its address in CAMERAFX_WEB for the
 * app. Most tests take a photo, open the upload page, pick a service and sign in through a prompt
 * and a browser page. They then type a message and check what the server stored: a .jpg per photo
 * under folder/service/album, with the message in a matching .txt file. Dispose closes the app
 * before the server and folder go away, and a few tests break a setting or the server on purpose.
 */
using System.IO.IsolatedStorage;
using System.Net;
using System.Net.Sockets;
using System.Windows;
using WebServices;

namespace CameraFX.Tests;

/// <summary>Uploads through WebuploadPage to the web stand-in, started in-process on a free loopback port.</summary>
public class UploadTests : PhoneTest
{
    readonly string folder = Path.Combine(Path.GetTempPath(), "camerafx-web-" + Guid.NewGuid().ToString("N"));
    readonly Server server;

    public UploadTests()
    {
        // Port 0 lets the system choose a free port. The listener is stopped only to read that
        // number before Server binds to it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        server = new Server(port, folder);
        server.Start();
        Environment.SetEnvironmentVariable("CAMERAFX_WEB", server.Address);
    }

    public override void Dispose()
    {
        // The base Dispose quits the app first, before the server it talks to is shut down.
        base.Dispose();
        server.Dispose();
        Environment.SetEnvironmentVariable("CAMERAFX_WEB", null);
        // The folder may never have been created, for example when no photo was stored.
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
    }

    void UntilShows(string text) => Until(() => phone.Print().Contains(text), text);
    /// <summary>
    /// With no message box showing, the ?. result is null, and null == true is false, so the wait
    /// goes on.
    /// </summary>
    void UntilMessage(string text) => Until(() => MessageBox.Showing?.Contains(text) == true, "the message " + text);

    /// <summary>A photo taken and the upload page open on its service list.</summary>
    void OpenUploadPage()
    {
        // Tests that store settings first have already called Start, and the app must not be
        // started a second time over them.
        if (phone.Page == null) Start();
        phone.Shutter("full");
        Until(() => phone.Page is Page1, "the preview page");
        phone.Click("Upload");
        UntilShows("Select a webservice:");
    }

    /// <summary>OK at the sign-in prompt, the sign-in page in the browser, then OK on the page.</summary>
    void SignIn(string prompt)
    {
        UntilMessage(prompt);
        phone.Answer(true);
        UntilShows("button btnOk: OK");
        phone.Click("OK");
    }

    /// <summary>Types the message, presses OK and waits until the page is back on its service list.</summary>
    void Upload(string message)
    {
        UntilShows("Your message/image description:");
        phone.Text("textBoxMsg", message);
        phone.Click("OK");
        UntilShows("Select a webservice:");
    }

    void Store(string key, string value) => MainPage.saveValueToIsolatedStore(System.IO.IsolatedStorage.IsolatedStorageSettings.ApplicationSettings, key, value);

    /// <summary>
    /// Reads the copy of the photo that the upload page keeps in isolated storage, so the stored
    /// file can be compared byte for byte.
    /// </summary>
    static byte[] PageImage()
    {
        using var store = IsolatedStorageFile.GetUserStoreForApplication();
        using var file = store.OpenFile("webuploadimage.jpg", FileMode.Open);
        var copy = new MemoryStream();
        file.CopyTo(copy);
        return copy.ToArray();
    }

    /// <summary>The photos the stand-in stored for the service, in its album (any album when null).</summary>
    string[] Stored(string service, string album = null)
    {
        // A null album combines to the service folder itself, and the recursive search then covers
        // every album under it.
        string path = Path.Combine(folder, service, album ?? "");
        return Directory.Exists(path) ? Directory.GetFiles(path, "*.jpg", SearchOption.AllDirectories) : new string[0];
    }

    static string Message(string photo) => File.ReadAllText(Path.ChangeExtension(photo, ".txt"));

    [Fact]
    public void FacebookSignsInAddsAnAlbumUploadsAndRemembersBoth()
    {
        OpenUploadPage();
        phone.Tap("listBoxSelection", "Facebook");
        SignIn("The Facebook website will be opened");
        UntilShows("0 * Default album");
        Assert.Contains("Mobile Uploads", phone.Print());
        phone.Tap("listBoxSelection", "Add album");
        UntilShows("New album name:");
        phone.Text("textBoxMsg", "Trip");
        phone.Click("OK");
        Upload("First photo");
        // The parent folder of the first photo is the new album's id. It is reused below to show
        // the second photo went into the same album.
        var first = Assert.Single(Stored("facebook"));
        Assert.Equal(PageImage(), File.ReadAllBytes(first));
        Assert.Equal("First photo", Message(first));

        // After Restart the sign-in is not asked again, and the added album is listed at index 3.
        Restart();
        OpenUploadPage();
        phone.Tap("listBoxSelection", "Facebook");
        UntilShows("3 * Trip");
        phone.Tap("listBoxSelection", "Trip");
        Upload("Second photo");
        Assert.Equal(2, Stored("facebook", Path.GetFileName(Path.GetDirectoryName(first))).Length);
    }

    [Fact]
    public void AnEngineWithoutAProgressHandlerStillUploads()
    {
        OpenUploadPage();
        phone.Tap("listBoxSelection", "Facebook");
        SignIn("The Facebook website will be opened");
        UntilShows("0 * Default album");
        // Built directly from the stored token, with only PhotoUploaded attached, so no progress
        // handler is set. uploaded stays null until the result arrives.
        var engine = new FacebookEngine((string)IsolatedStorageSettings.ApplicationSettings["m_fbToken"], "YOUR_FACEBOOK_APP_ID", "http://webservices.example/fbauth_camfx.php?sid");
        bool? uploaded = null;
        engine.PhotoUploaded += result => uploaded = result;
        engine.UploadPhoto("webuploadimage.jpg", "", "No progress bar");
        Until(() => uploaded != null, "the upload's result");
        Assert.True(uploaded);
        Assert.Equal("No progress bar", Message(Assert.Single(Stored("facebook"))));
    }

    [Fact]
    public void RefusedFacebookTokenLeadsToSignInAndCancelBackToTheList()
    {
        Start();
        // A refused token leads to a new sign-in prompt. Declining it gives the retry question,
        // and declining that returns to the service list.
        Store("m_fbToken", "expired");
        OpenUploadPage();
        phone.Tap("listBoxSelection", "Facebook");
        UntilMessage("The Facebook website will be opened");
        phone.Answer(false);
        UntilMessage("Authentication failed. Retry?");
        phone.Answer(false);
        UntilShows("Select a webservice:");
    }

    [Fact]
    public void FailedUploadIsReported()
    {
        OpenUploadPage();
        phone.Tap("listBoxSelection", "Facebook");
        SignIn("The Facebook website will be opened");
        UntilShows("0 * Default album");
        phone.Tap("listBoxSelection", "Default album");
        UntilShows("Your message/image description:");
        // The server is shut down only after the message step is reached, so the upload request
        // itself fails.
        server.Dispose();
        phone.Click("OK");
        UntilMessage("Error while uploading photo!");
        phone.Answer(true);
        UntilShows("Select a webservice:");
    }

    [Fact]
    public void SessionIdsAre32HexDigitsAndDiffer()
    {
        string a = WebserviceBase.getSid(), b = WebserviceBase.getSid();
        Assert.Matches("^[0-9A-F]{32}$", a);
        // Two calls giving different ids shows that each call makes a new session id.
        Assert.NotEqual(a, b);
    }

    [Fact]
    public void FlickrSignsInAndPutsThePhotoIntoTheChosenSet()
    {
        OpenUploadPage();
        phone.Tap("listBoxSelection", "FlickR");
        SignIn("The FlickR website will be opened");
        UntilShows("0 * Holidays");
        Assert.DoesNotContain("Add album", phone.Print());
        phone.Tap("listBoxSelection", "Holidays");
        Upload("Sunset + sea, 100% (real)");
        var photo = Assert.Single(Stored("flickr", "72157600000000001"));
        // The stored title and description are the message without its parentheses; "+", "%" and
        // "," are kept.
        Assert.Equal("title: Sunset + sea, 100% real\ndescription: Sunset + sea, 100% real", Message(photo));
    }

    [Fact]
    public void RefusedFlickrTokenLeadsToANewSignIn()
    {
        Start();
        Store("m_flickrToken", "revoked");
        Store("m_flickrSecret", "revoked");
        OpenUploadPage();
        phone.Tap("listBoxSelection", "FlickR");
        UntilMessage("The FlickR website will be opened");
        phone.Answer(false);
        UntilMessage("Authentication failed. Retry?");
        phone.Answer(false);
        UntilShows("Select a webservice:");
    }

    [Fact]
    public void OAuthHelperSignsTheSpecificationsExample()
    {
        var helper = new OAuthHelper { method = "GET" };
        helper.setMainUrl("http://photos.example.net/photos");
        helper.addElement("file", "vacation.jpg");
        helper.addElement("size", "original");
        helper.addElement("oauth_consumer_key", "dpf43f3p2l4k3l03");
        helper.addElement("oauth_token", "nnpp935s01sl7vtp");
        helper.addElement("oauth_signature_method", "HMAC-SHA1");
        helper.addElement("oauth_timestamp", "1191242096");
        helper.addElement("oauth_nonce", "kllo9940pd9333jh");
        helper.addElement("oauth_version", "1.0");
        // The signing key is the consumer secret and the token secret joined by '&', as OAuth 1.0
        // HMAC-SHA1 defines it.
        helper.makeSignature("kd94hf93k423kf44&pfkkdhi9sl3r4s00");
        Assert.Contains("oauth_signature=\"tR3%2BTy81lMeYAr%2FFid0kMTYa%2FWM%3D\"", helper.getHeader());
        // The non-oauth parameters file and size are signed but left out of the header.
        Assert.DoesNotContain("file=", helper.getHeader());
        // A space becomes '+', while '+' and '/' are percent-encoded with uppercase hex.
        Assert.Equal("a+b%2B%2FC", OAuthHelper.EncodeToUpper("a b+/C"));
    }

    [Fact]
    public void PicasaUploadsIntoANewAlbumThenTheDefaultOne()
    {
        OpenUploadPage();
        phone.Tap("listBoxSelection", "Picasa");
        SignIn("The Google website will be opened");
        UntilShows("0 * Default album");
        Assert.Contains("Profile Photos", phone.Print());
        phone.Tap("listBoxSelection", "Add album");
        UntilShows("New album name:");
        // OK with no name given still adds an album, which later shows as "CameraFX album 1".
        phone.Click("OK");
        Upload("In a new album");
        Assert.Equal("In a new album", Message(Assert.Single(Stored("picasa"))));
        phone.Tap("listBoxSelection", "Picasa");
        UntilShows("CameraFX album 1");
        phone.Tap("listBoxSelection", "Default album");
        Upload("In the default album");
        Assert.Equal("In the default album", Message(Assert.Single(Stored("picasa", "default"))));
    }

    [Fact]
    public void WrongGoogleClientSecretFailsTheSignIn()
    {
        // Changing the server's secret means the app's token request no longer matches, so sign-in
        // fails.
        server.Google.ClientSecret = "rotated";
        OpenUploadPage();
        phone.Tap("listBoxSelection", "Picasa");
        SignIn("The Google website will be opened");
        UntilMessage("Authentication failed. Retry?");
        phone.Answer(false);
        UntilShows("Select a webservice:");
    }

    [Fact]
    public void TwitPicStoresThePhotoAndTweetsTheCutMessageWithItsLink()
    {
        OpenUploadPage();
        phone.Tap("listBoxSelection", "TwitPic");
        SignIn("The Twitter website will be opened");
        // Nine copies of the 17-character text give 153 characters, cut to 140, with '&', '%' and
        // '+' inside.
        string message = string.Concat(Enumerable.Repeat("0123456789 & % + ", 9))[..140];
        Upload(message);
        var photo = Assert.Single(Stored("twitpic"));
        Assert.Equal(message[..125], Message(photo));
        // Both the stored text and the tweet use only the first 125 characters; the tweet adds a
        // space and a link ending in the photo's file name.
        Assert.Equal(message[..125] + " http://twitpic.com/" + Path.GetFileNameWithoutExtension(photo), Assert.Single(server.Twitter.Tweets));
    }

    [Fact]
    public void BadTwitPicKeyFailsTheUpload()
    {
        // With another key on the server, the upload is refused, and no photo is stored.
        server.Twitter.ApiKey = "another app's key";
        OpenUploadPage();
        phone.Tap("listBoxSelection", "TwitPic");
        SignIn("The Twitter website will be opened");
        UntilShows("Your message/image description:");
        phone.Click("OK");
        UntilMessage("Error while uploading photo!");
        phone.Answer(true);
        UntilShows("Select a webservice:");
        Assert.Empty(Stored("twitpic"));
    }
}
