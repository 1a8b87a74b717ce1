// Stand-in web services: FlickR's OAuth 1.0a sign-in, REST API and upload, for the registered app
// "YOUR_FLICKR_API_KEY" / "YOUR_FLICKR_API_SECRET" and one stand-in user. Every signed call's
// signature is checked; a bad one is refused.
namespace WebServices;

public sealed class Flickr
{
    const string Key = "YOUR_FLICKR_API_KEY", Secret = "YOUR_FLICKR_API_SECRET", UserId = "12345678@N01";
    readonly Server server;
    readonly Dictionary<string, (string secret, string callback, string verifier)> requestTokens = new();
    readonly Dictionary<string, string> accessTokens = new();
    readonly List<(string id, string title)> sets = new() { ("72157600000000001", "Holidays") };

    public Flickr(Server server) { this.server = server; }

    /// <summary>The request's OAuth header when the app signed it; see OAuth1.Check.</summary>
    static Dictionary<string, string> Signed(Request r, string url, Func<string, string> tokenSecret) =>
        OAuth1.Check(r, r.Headers["Authorization"], r.Method, url, Key, Secret, tokenSecret);

    string AccessSecret(string token) => token == null ? null : accessTokens.GetValueOrDefault(token);

    /// <summary>www.flickr.com: request token, authorize, access token.</summary>
    public Response Www(Request r)
    {
        lock (this)
        {
            string url = "https://www.flickr.com" + r.Path;
            switch (r.Path)
            {
                case "/services/oauth/request_token":
                {
                    var header = Signed(r, url, t => t == null ? "" : null);
                    if (header == null || !header.ContainsKey("oauth_callback")) return Response.Text(401, "oauth_problem=signature_invalid");
                    string token = Server.NewId(), secret = Server.NewId();
                    requestTokens[token] = (secret, header["oauth_callback"], null);
                    return Response.Text(200, "oauth_callback_confirmed=true&oauth_token=" + token + "&oauth_token_secret=" + secret);
                }
                case "/services/oauth/authorize":
                {
                    if (!requestTokens.TryGetValue(r["oauth_token"] ?? "", out var request)) return Response.Text(400, "oauth_problem=token_rejected");
                    string verifier = Server.NewId();
                    requestTokens[r["oauth_token"]] = request with { verifier = verifier };
                    return Response.Redirect(Server.With(request.callback, "oauth_token=" + r["oauth_token"] + "&oauth_verifier=" + verifier));
                }
                case "/services/oauth/access_token":
                {
                    var header = Signed(r, url, t => t != null && requestTokens.TryGetValue(t, out var q) ? q.secret : null);
                    if (header == null) return Response.Text(401, "oauth_problem=signature_invalid");
                    string requestToken = header["oauth_token"];
                    if (requestTokens[requestToken].verifier != header.GetValueOrDefault("oauth_verifier")) return Response.Text(401, "oauth_problem=verifier_invalid");
                    requestTokens.Remove(requestToken);
                    string token = Server.NewId(), secret = Server.NewId();
                    accessTokens[token] = secret;
                    return Response.Text(200, "fullname=Jane%20Doe&oauth_token=" + token + "&oauth_token_secret=" + secret + "&user_nsid=" + Uri.EscapeDataString(UserId) + "&username=janedoe");
                }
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
                if (Signed(r, url, AccessSecret) == null)
                    return Response.Text(200, "<rsp stat=\"fail\"><err code=\"98\" msg=\"Invalid auth token\" /></rsp>", "text/xml");
                if (r.File == null) return Response.Text(200, "<rsp stat=\"fail\"><err code=\"2\" msg=\"No photo specified\" /></rsp>", "text/xml");
                string id = server.Store("flickr", "photostream", r.File.Data, "title: " + r["title"] + "\ndescription: " + r["description"]);
                return Response.Text(200, "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\n<rsp stat=\"ok\">\n<photoid>" + id + "</photoid>\n</rsp>", "text/xml");
            }
            if (r.Path != "/services/rest") return null;
            if (AccessSecret(OAuth1.Header(r.Headers["Authorization"]).GetValueOrDefault("oauth_token")) == null) return Fail(98, "Invalid auth token");
            if (Signed(r, url, AccessSecret) == null) return Fail(96, "Invalid signature");
            switch (r["method"])
            {
                case "flickr.test.login":
                    return Response.Json(200, new { user = new { id = UserId, username = new { _content = "janedoe" } }, stat = "ok" });
                case "flickr.photosets.getList":
                    return Response.Json(200, new { photosets = new { photoset = sets.Select(s => new { s.id, title = new { _content = s.title } }) }, stat = "ok" });
                case "flickr.photosets.addPhoto":
                    if (!sets.Any(s => s.id == r["photoset_id"])) return Fail(1, "Photoset not found");
                    return server.Move("flickr", r["photo_id"] ?? "", r["photoset_id"]) ? Response.Json(200, new { stat = "ok" }) : Fail(2, "Photo not found");
            }
            return Fail(112, "Method \"" + r["method"] + "\" not found");
        }
    }
}
