// Stand-in web services: Google's OAuth 2.0 sign-in and token info, and the Picasa Web Albums
// data API (version 2, JSON), for the registered client "YOUR_GOOGLE_CLIENT_ID" /
// "YOUR_GOOGLE_CLIENT_SECRET" and one stand-in user.
using System.Xml.Linq;

namespace WebServices;

public sealed class Google
{
    const string ClientId = "YOUR_GOOGLE_CLIENT_ID";
    const string Feed = "/data/feed/api/user/default";
    static readonly XNamespace Atom = "http://www.w3.org/2005/Atom";
    readonly Server server;
    readonly Dictionary<string, string> codes = new();
    readonly HashSet<string> tokens = new();
    readonly List<(string id, string title)> albums = new() { ("5000000000000000001", "Profile Photos") };

    public Google(Server server) { this.server = server; }

    /// <summary>The registered client's secret.</summary>
    public string ClientSecret { get; set; } = "YOUR_GOOGLE_CLIENT_SECRET";

    static object Entry(string id, string title) => new Dictionary<string, object>
    {
        ["title"] = new Dictionary<string, string> { ["$t"] = title },
        ["gphoto$id"] = new Dictionary<string, string> { ["$t"] = id },
    };

    /// <summary>accounts.google.com: the sign-in page and the token endpoint.</summary>
    public Response Accounts(Request r)
    {
        lock (this)
        {
            if (r.Path == "/o/oauth2/auth")
            {
                if (r["client_id"] != ClientId || r["redirect_uri"] == null) return Response.Text(400, "Error: invalid_client");
                // The code is issued at once with no sign-in or consent page, and any requested
                // scope is ignored, unlike Google, which asks the user and grants only the scopes
                // requested.
                string code = Server.NewId();
                codes[code] = r["redirect_uri"];
                return Response.Redirect(Server.With(r["redirect_uri"], "code=" + code + "&state=" + r["state"]));
            }
            if (r.Path == "/o/oauth2/token" && r.Method == "POST")
            {
                if (r["client_id"] != ClientId || r["client_secret"] != ClientSecret)
                    return Response.Json(401, new { error = "invalid_client" });
                if (r["grant_type"] != "authorization_code" || !codes.TryGetValue(r["code"] ?? "", out var redirect) || redirect != r["redirect_uri"])
                    return Response.Json(400, new { error = "invalid_grant" });
                codes.Remove(r["code"]);
                string token = "ya29." + Server.NewId() + Server.NewId();
                tokens.Add(token);
                // Tokens here never expire, though expires_in says 3600, unlike Google's, which
                // stop working after that time.
                return Response.Json(200, new { access_token = token, token_type = "Bearer", expires_in = 3600 });
            }
            return null;
        }
    }

    /// <summary>www.googleapis.com/oauth2/v1/tokeninfo.</summary>
    public Response Apis(Request r)
    {
        if (r.Path != "/oauth2/v1/tokeninfo") return null;
        // The scope and expires_in are fixed for every token, unlike Google's tokeninfo, which
        // reports the token's own scope and remaining time.
        lock (this)
            return tokens.Contains(r["access_token"] ?? "")
                ? Response.Json(200, new { issued_to = ClientId, audience = ClientId, scope = "https://picasaweb.google.com/data/", expires_in = 3600 })
                : Response.Json(400, new { error = "invalid_token" });
    }

    /// <summary>picasaweb.google.com: the album feed (list, new album) and photo uploads.</summary>
    public Response Picasa(Request r)
    {
        lock (this)
        {
            string auth = r.Headers["Authorization"] ?? "";
            if (!auth.StartsWith("Bearer ") || !tokens.Contains(auth[7..])) return Response.Text(401, "Token invalid");
            if (r.Headers["GData-Version"] != "2") return Response.Text(400, "GData-Version 2 expected");
            if (r.Path == Feed && r.Method == "GET")
                return Response.Json(200, new { version = "1.0", encoding = "UTF-8", feed = new { entry = albums.Select(a => Entry(a.id, a.title)) } });
            if (r.Path == Feed && r.Method == "POST")
            {
                string title = XDocument.Parse(r.Parts[0].Text).Root.Element(Atom + "title")?.Value;
                if (string.IsNullOrEmpty(title)) return Response.Text(400, "Album title required");
                albums.Add((Server.NewId(), title));
                return Response.Json(201, new { version = "1.0", encoding = "UTF-8", entry = Entry(albums[^1].id, title) });
            }
            string album = r.Path.StartsWith(Feed + "/albumid/") ? r.Path[(Feed.Length + 9)..] : null;
            if (album == null || r.Method != "POST") return null;
            if (album != "default" && !albums.Any(a => a.id == album)) return Response.Text(404, "No album found.");
            var entry = r.Parts.FirstOrDefault(p => p.ContentType == "application/atom+xml");
            if (entry == null || r.File == null) return Response.Text(400, "Photo entry and image expected");
            var atom = XDocument.Parse(entry.Text).Root;
            string summary = atom.Element(Atom + "summary")?.Value ?? "";
            string id = server.Store("picasa", album, r.File.Data, summary);
            return Response.Json(201, new { version = "1.0", encoding = "UTF-8", entry = Entry(id, atom.Element(Atom + "title")?.Value) });
        }
    }
}
