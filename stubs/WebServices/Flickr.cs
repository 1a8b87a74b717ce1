// Stand-in web services: FlickR's OAuth 1.0a sign-in, REST API and upload, for the registered app
// "YOUR_FLICKR_API_KEY" / "YOUR_FLICKR_API_SECRET" and one stand-in user. Every signed call's
// signature is checked; a bad one is refused.
namespace WebServices;

public sealed class Flickr
{
    const string Key = "YOUR_FLICKR_API_KEY", Secret = "YOUR_FLICKR_API_SECRET", UserId = "12345678@N01";
    readonly Server server;
    readonly OAuth1Tokens tokens = new(Key, Secret);
    readonly List<(string id, string title)> sets = new() { ("72157600000000001", "Holidays") };

    public Flickr(Server server) { this.server = server; }

    /// <summary>www.flickr.com: request token, authorize, access token.</summary>
    public Response Www(Request r)
    {
        lock (this)
        {
            string url = "https://www.flickr.com" + r.Path;
            switch (r.Path)
            {
                case "/services/oauth/request_token":
                    return tokens.RequestToken(r, url) is var (token, secret)
                        ? Response.Text(200, "oauth_callback_confirmed=true&oauth_token=" + token + "&oauth_token_secret=" + secret)
                        : Response.Text(401, "oauth_problem=signature_invalid");
                case "/services/oauth/authorize":
                    // The authorize page redirects at once with a verifier, with no login or
                    // permission page as Flickr shows.
                    return tokens.Authorize(r);
                case "/services/oauth/access_token":
                    return tokens.AccessToken(r, url) is var (accessToken, accessSecret)
                        ? Response.Text(200, "fullname=Jane%20Doe&oauth_token=" + accessToken + "&oauth_token_secret=" + accessSecret + "&user_nsid=" + Uri.EscapeDataString(UserId) + "&username=janedoe")
                        : Response.Text(401, "oauth_problem=signature_invalid");
            }
            return null;
        }
    }

    static Response Fail(int code, string message) => Response.Json(200, new { stat = "fail", code, message });

    /// <summary>api.flickr.com: the REST methods the app calls, and the upload.</summary>
    public Response Api(Request r)
    {
        lock (this)
        {
            string url = "https://api.flickr.com" + r.Path;
            if (r.Path == "/services/upload/")
            {
                // FlickR signs the upload's text fields, not the photo.
                if (tokens.Signed(r.Headers["Authorization"], r.Method, url, OAuth1.Signed(r)) == null)
                    return Response.Text(200, "<rsp stat=\"fail\"><err code=\"98\" msg=\"Invalid auth token\" /></rsp>", "text/xml");
                if (r.File == null) return Response.Text(200, "<rsp stat=\"fail\"><err code=\"2\" msg=\"No photo specified\" /></rsp>", "text/xml");
                // Fields besides title and description, such as is_public, are ignored here,
                // unlike Flickr's upload.
                string id = server.Store("flickr", "photostream", r.File.Data, "title: " + r["title"] + "\ndescription: " + r["description"]);
                return Response.Text(200, "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\n<rsp stat=\"ok\">\n<photoid>" + id + "</photoid>\n</rsp>", "text/xml");
            }
            if (r.Path != "/services/rest") return null;
            if (!tokens.Known(OAuth1.Header(r.Headers["Authorization"]).GetValueOrDefault("oauth_token"))) return Fail(98, "Invalid auth token");
            if (tokens.Signed(r.Headers["Authorization"], r.Method, url, OAuth1.Signed(r)) == null) return Fail(96, "Invalid signature");
            switch (r["method"])
            {
                case "flickr.test.login":
                    return Response.Json(200, new { user = new { id = UserId, username = new { _content = "janedoe" } }, stat = "ok" });
                case "flickr.photosets.getList":
                    // Each set carries only its id and title, far fewer fields than Flickr's
                    // answer.
                    return Response.Json(200, new { photosets = new { photoset = sets.Select(s => new { s.id, title = new { _content = s.title } }) }, stat = "ok" });
                case "flickr.photosets.addPhoto":
                    if (!sets.Any(s => s.id == r["photoset_id"])) return Fail(1, "Photoset not found");
                    return server.Move("flickr", r["photo_id"] ?? "", r["photoset_id"]) ? Response.Json(200, new { stat = "ok" }) : Fail(2, "Photo not found");
            }
            return Fail(112, "Method \"" + r["method"] + "\" not found");
        }
    }
}
