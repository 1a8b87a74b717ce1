// Stand-in web services: Facebook's Graph API and sign-in dialog, for the registered app
// "YOUR_FACEBOOK_APP_ID" and one stand-in user.
namespace WebServices;

public sealed class Facebook
{
    const string AppId = "YOUR_FACEBOOK_APP_ID";
    readonly Server server;
    readonly HashSet<string> codes = new(), tokens = new();
    readonly List<(string id, string name, string type)> albums = new() { ("100000000000001", "Mobile Uploads", "mobile") };

    public Facebook(Server server) { this.server = server; }

    static Response Error(string message, int code) =>
        Response.Json(400, new { error = new { message, type = "OAuthException", code } });

    /// <summary>The relay trades a sign-in code for an access token; null when the code is unknown.</summary>
    public string Trade(string code)
    {
        lock (this)
        {
            if (!codes.Remove(code)) return null;
            string token = Server.NewId() + Server.NewId();
            tokens.Add(token);
            return token;
        }
    }

    /// <summary>www.facebook.com/dialog/oauth: signs the user in and redirects with code and state.</summary>
    public Response Dialog(Request r)
    {
        if (r.Path != "/dialog/oauth") return null;
        if (r["client_id"] != AppId || r["redirect_uri"] == null) return Error("Invalid redirect_uri or client_id.", 191);
        // The code is issued at once with no sign-in or consent page, and redirect_uri is taken as
        // given, unlike Facebook's dialog, which asks the user and checks the address against the
        // app's settings.
        string code = Server.NewId();
        lock (this) codes.Add(code);
        return Response.Redirect(Server.With(r["redirect_uri"], "code=" + code + "&state=" + r["state"]));
    }

    /// <summary>graph.facebook.com: the user, their albums, a new album, a photo upload.</summary>
    public Response Graph(Request r)
    {
        lock (this)
        {
            if (!tokens.Contains(r["access_token"] ?? ""))
                return Error("Invalid OAuth access token.", 190);
            if (r.Method == "GET" && r.Path == "/me")
                return Response.Json(200, new { id = "100001", name = "Jane Doe" });
            if (r.Method == "GET" && r.Path == "/me/albums")
                return Response.Json(200, new { data = albums.Select(a => new { a.id, a.name, a.type }) });
            if (r.Method == "POST" && r.Path == "/me/albums")
            {
                if (string.IsNullOrEmpty(r["name"])) return Error("(#100) Invalid parameter", 100);
                albums.Add((Server.NewId(), r["name"], "normal"));
                return Response.Json(200, new { id = albums[^1].id });
            }
            var photos = System.Text.RegularExpressions.Regex.Match(r.Path, "^/([^/]+)/photos$");
            if (r.Method == "POST" && photos.Success)
            {
                string album = photos.Groups[1].Value;
                if (album != "me" && !albums.Any(a => a.id == album))
                    return Error("(#120) Invalid album id", 120);
                if (r.File == null || r.File.Data.Length == 0)
                    return Error("(#324) Requires upload file", 324);
                return Response.Json(200, new { id = server.Store("facebook", album, r.File.Data, r["message"] ?? "") });
            }
            return null;
        }
    }
}
