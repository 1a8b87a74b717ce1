// Stand-in web services: the loopback server, the request reading every service shares, the
// stored uploads and the app's own sign-in relay pages (webservices.example/*_camfx.php).
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace WebServices;

/// <summary>One part of a multipart body.</summary>
public sealed record Part(string Name, string FileName, string ContentType, byte[] Data)
{
    public string Text => Encoding.UTF8.GetString(Data);
}

/// <summary>A request as the phone sent it; the original host is the first path segment.</summary>
public sealed class Request
{
    public string Method, Host, Path;
    public WebHeaderCollection Headers = new();
    public Dictionary<string, string> Query = new(), Form = new();
    public List<Part> Parts = new();

    /// <summary>A query or form value, null when absent.</summary>
    public string this[string name] => Query.TryGetValue(name, out var v) || Form.TryGetValue(name, out v) ? v : null;

    /// <summary>The first part carrying a file or an image.</summary>
    public Part File => Parts.FirstOrDefault(p => p.FileName != null || p.ContentType?.StartsWith("image/") == true);

    public static Dictionary<string, string> ParseQuery(string query)
    {
        var values = new Dictionary<string, string>();
        foreach (var pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            int i = pair.IndexOf('=');
            values[WebUtility.UrlDecode(i < 0 ? pair : pair[..i])] = i < 0 ? "" : WebUtility.UrlDecode(pair[(i + 1)..]);
        }
        return values;
    }

    internal static Request Read(HttpListenerRequest http)
    {
        var segments = http.Url.AbsolutePath.TrimStart('/').Split('/', 2);
        var r = new Request
        {
            Method = http.HttpMethod,
            Host = segments[0],
            Path = "/" + (segments.Length > 1 ? segments[1] : ""),
            Query = ParseQuery(http.Url.Query),
        };
        r.Headers.Add(http.Headers);
        var body = new MemoryStream();
        http.InputStream.CopyTo(body);
        string type = http.ContentType ?? "";
        var boundary = Regex.Match(type, "boundary=\"?([^\";]+)");
        if (type.StartsWith("application/x-www-form-urlencoded"))
            r.Form = ParseQuery(Encoding.UTF8.GetString(body.ToArray()));
        else if (boundary.Success)
        {
            r.Parts = Multipart(body.ToArray(), boundary.Groups[1].Value);
            foreach (var p in r.Parts.Where(p => p.Name != null && p.FileName == null))
                r.Form[p.Name] = p.Text;
        }
        else
            r.Parts.Add(new Part(null, null, type, body.ToArray()));
        return r;
    }

    /// <summary>The parts between the boundaries.</summary>
    static List<Part> Multipart(byte[] body, string boundary)
    {
        var parts = new List<Part>();
        var delimiter = Encoding.ASCII.GetBytes("--" + boundary);
        int pos = body.AsSpan().IndexOf(delimiter);
        while (pos >= 0)
        {
            int start = pos + delimiter.Length;
            if (body.AsSpan(start).StartsWith("--"u8)) break;
            int next = body.AsSpan(start).IndexOf(delimiter);
            int end = next < 0 ? body.Length : start + next;
            var part = body.AsSpan(start, end - start);
            if (part.StartsWith("\r\n"u8)) part = part[2..];
            if (next >= 0 && part.EndsWith("\r\n"u8)) part = part[..^2];
            int split = part.IndexOf("\r\n\r\n"u8);
            if (split >= 0)
            {
                string headers = Encoding.UTF8.GetString(part[..split]);
                string Find(string pattern) => Regex.Match(headers, pattern) is { Success: true } m ? m.Groups[1].Value : null;
                parts.Add(new Part(Find("(?<!file)name=\"([^\"]*)\""), Find("filename=\"([^\"]*)\""), Find("Content-Type:\\s*([^\\s;]+)"), part[(split + 4)..].ToArray()));
            }
            pos = next < 0 ? -1 : start + next;
        }
        return parts;
    }
}

public sealed record Response(int Status, string ContentType, byte[] Body, string Location = null)
{
    public static Response Text(int status, string text, string type = "text/plain") => new(status, type, Encoding.UTF8.GetBytes(text));
    public static Response Json(int status, object value) => Text(status, JsonSerializer.Serialize(value), "application/json");
    public static Response Redirect(string location) => new(302, "text/plain", Array.Empty<byte>(), location);
}

public sealed class Server : IDisposable
{
    readonly HttpListener listener = new();
    readonly Dictionary<string, Func<Request, Response>> hosts;
    readonly Dictionary<string, string> relay = new();
    readonly Facebook facebook;

    public Server(int port, string folder)
    {
        Address = $"http://127.0.0.1:{port}";
        Folder = Path.GetFullPath(folder);
        listener.Prefixes.Add(Address + "/");
        facebook = new Facebook(this);
        var flickr = new Flickr(this);
        Google = new Google(this);
        Twitter = new Twitter(this);
        hosts = new()
        {
            ["graph.facebook.com"] = facebook.Graph,
            ["www.facebook.com"] = facebook.Dialog,
            ["www.flickr.com"] = flickr.Www,
            ["api.flickr.com"] = flickr.Api,
            ["accounts.google.com"] = Google.Accounts,
            ["www.googleapis.com"] = Google.Apis,
            ["picasaweb.google.com"] = Google.Picasa,
            ["api.twitter.com"] = Twitter.Api,
            ["api.twitpic.com"] = Twitter.TwitPic,
            ["webservices.example"] = Relay,
        };
    }

    public string Address { get; }

    /// <summary>Uploads are written to Folder/service/album/id.jpg, with id.txt holding the message.</summary>
    public string Folder { get; }

    public Google Google { get; }
    public Twitter Twitter { get; }

    public void Start()
    {
        listener.Start();
        new Thread(() =>
        {
            while (listener.IsListening)
            {
                try
                {
                    var context = listener.GetContext();
                    ThreadPool.QueueUserWorkItem(_ => Serve(context));
                }
                catch (Exception) { }
            }
        }) { IsBackground = true }.Start();
    }

    public void Dispose() => listener.Close();

    void Serve(HttpListenerContext context)
    {
        Response response;
        try
        {
            var request = Request.Read(context.Request);
            Console.WriteLine("web: " + request.Method + " " + request.Host + request.Path + context.Request.Url.Query);
            response = hosts.TryGetValue(request.Host, out var handle) ? handle(request) : null;
        }
        catch (Exception e)
        {
            response = Response.Text(500, e.Message);
        }
        response ??= Response.Text(404, "Not Found");
        try
        {
            var http = context.Response;
            http.StatusCode = response.Status;
            http.ContentType = response.ContentType;
            http.KeepAlive = false;
            if (response.Location != null) http.RedirectLocation = response.Location;
            http.OutputStream.Write(response.Body);
            http.Close();
        }
        catch (Exception e)
        {
            Console.WriteLine("web: reply failed: " + e.Message);
        }
    }

    public static string NewId() => Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();

    /// <summary>Writes an upload and its message; returns the photo's id.</summary>
    public string Store(string service, string album, byte[] jpeg, string message)
    {
        string id = NewId(), folder = Path.Combine(Folder, service, album);
        Directory.CreateDirectory(folder);
        File.WriteAllBytes(Path.Combine(folder, id + ".jpg"), jpeg);
        File.WriteAllText(Path.Combine(folder, id + ".txt"), message);
        Console.WriteLine("web: stored upload " + Path.Combine(folder, id + ".jpg") + ": " + message);
        return id;
    }

    /// <summary>Moves a stored photo into another album.</summary>
    public bool Move(string service, string id, string album)
    {
        var files = Directory.GetFiles(Path.Combine(Folder, service), id + ".*", SearchOption.AllDirectories);
        if (files.Length == 0) return false;
        Directory.CreateDirectory(Path.Combine(Folder, service, album));
        foreach (var file in files)
            File.Move(file, Path.Combine(Folder, service, album, Path.GetFileName(file)));
        Console.WriteLine("web: moved upload " + id + " to " + Path.Combine(Folder, service, album));
        return true;
    }

    /// <summary>Appends the query to a redirect address.</summary>
    public static string With(string url, string query) => url + (url.Contains('?') ? "&" : "?") + query;

    /// <summary>
    /// The app's relay pages: a service's sign-in redirects here with a code (kept under state) or a
    /// verifier (kept under the request token); Facebook's code is traded for a token first.
    /// Called with ?sid=KEY a page answers what it keeps as plain text.
    /// </summary>
    Response Relay(Request r)
    {
        string page = r.Path.TrimStart('/');
        if (!string.IsNullOrEmpty(r["sid"]))
            return relay.TryGetValue(page + "/" + r["sid"], out var kept) ? Response.Text(200, kept) : Response.Text(404, "");
        string key = r["state"] ?? r["oauth_token"], value = r["code"] ?? r["oauth_verifier"];
        if (key == null || value == null) return Response.Text(400, "missing code or verifier");
        if (page == "fbauth_camfx.php" && (value = facebook.Trade(value)) == null) return Response.Text(400, "code refused");
        lock (relay) relay[page + "/" + key] = value;
        return Response.Text(200, "<html><body>Signed in. Press OK in the app.</body></html>", "text/html");
    }
}

/// <summary>OAuth 1.0a HMAC-SHA1 checks, as FlickR and Twitter make them.</summary>
public static class OAuth1
{
    /// <summary>The parameters of an Authorization header ("OAuth name="value", ...").</summary>
    public static Dictionary<string, string> Header(string header)
    {
        var values = new Dictionary<string, string>();
        if (header == null || !header.StartsWith("OAuth ")) return values;
        foreach (Match m in Regex.Matches(header, "([\\w]+)=\"([^\"]*)\""))
            values[m.Groups[1].Value] = Uri.UnescapeDataString(m.Groups[2].Value);
        return values;
    }

    /// <summary>
    /// Whether the header's signature is the one for the method, url, the header's oauth_
    /// parameters and the others, keyed with the consumer and token secrets.
    /// </summary>
    public static bool Verify(string method, string url, Dictionary<string, string> header, IEnumerable<KeyValuePair<string, string>> others, string consumerSecret, string tokenSecret)
    {
        if (!header.TryGetValue("oauth_signature", out var signature)) return false;
        var parameters = header.Where(p => p.Key.StartsWith("oauth_") && p.Key != "oauth_signature").Concat(others)
            .Select(p => (Key: Uri.EscapeDataString(p.Key), Value: Uri.EscapeDataString(p.Value)))
            .OrderBy(p => p.Key, StringComparer.Ordinal).ThenBy(p => p.Value, StringComparer.Ordinal);
        string baseString = method + "&" + Uri.EscapeDataString(url) + "&" + Uri.EscapeDataString(string.Join("&", parameters.Select(p => p.Key + "=" + p.Value)));
        var key = Encoding.UTF8.GetBytes(Uri.EscapeDataString(consumerSecret) + "&" + Uri.EscapeDataString(tokenSecret));
        return Convert.ToBase64String(HMACSHA1.HashData(key, Encoding.UTF8.GetBytes(baseString))) == signature;
    }

    /// <summary>The parameters a request signs besides the header's: the query and the form fields.</summary>
    public static IEnumerable<KeyValuePair<string, string>> Signed(Request r) => r.Query.Concat(r.Form);
}

/// <summary>
/// An OAuth 1.0a provider's sign-in for one registered app, as FlickR and Twitter keep it: request
/// tokens, the sign-in page that verifies one, and the access tokens traded for it.
/// </summary>
public sealed class OAuth1Tokens
{
    readonly string key, secret;
    readonly Dictionary<string, (string secret, string callback, string verifier)> requestTokens = new();
    readonly Dictionary<string, string> accessTokens = new();

    public OAuth1Tokens(string key, string secret) { this.key = key; this.secret = secret; }

    /// <summary>The header when the app signed it with the secret of the token it names (tokenSecret gives it, null to refuse).</summary>
    Dictionary<string, string> Check(string authorization, string method, string url, IEnumerable<KeyValuePair<string, string>> others, Func<string, string> tokenSecret)
    {
        var header = OAuth1.Header(authorization);
        string token = header.GetValueOrDefault("oauth_token");
        string tokenSecretValue = tokenSecret(string.IsNullOrEmpty(token) ? null : token);
        return header.GetValueOrDefault("oauth_consumer_key") == key && tokenSecretValue != null
            && OAuth1.Verify(method, url, header, others, secret, tokenSecretValue) ? header : null;
    }

    /// <summary>The header of a call the app signed with an access token; null otherwise.</summary>
    public Dictionary<string, string> Signed(string authorization, string method, string url, IEnumerable<KeyValuePair<string, string>> others) =>
        Check(authorization, method, url, others, t => t == null ? null : accessTokens.GetValueOrDefault(t));

    public bool Known(string token) => token != null && accessTokens.ContainsKey(token);

    /// <summary>A new request token and secret for a request signed without a token and naming its callback; null when refused.</summary>
    public (string token, string secret)? RequestToken(Request r, string url)
    {
        var header = Check(r.Headers["Authorization"], r.Method, url, OAuth1.Signed(r), t => t == null ? "" : null);
        if (header == null || !header.ContainsKey("oauth_callback")) return null;
        string token = Server.NewId(), tokenSecret = Server.NewId();
        requestTokens[token] = (tokenSecret, header["oauth_callback"], null);
        return (token, tokenSecret);
    }

    /// <summary>The sign-in page: the user signs in at once and is sent to the callback with the token and a verifier.</summary>
    public Response Authorize(Request r)
    {
        string token = r["oauth_token"] ?? "";
        if (!requestTokens.TryGetValue(token, out var request)) return Response.Text(400, "oauth_problem=token_rejected");
        string verifier = Server.NewId();
        requestTokens[token] = request with { verifier = verifier };
        return Response.Redirect(Server.With(request.callback, "oauth_token=" + token + "&oauth_verifier=" + verifier));
    }

    /// <summary>A new access token and secret for a request signed with a request token and carrying its verifier; null when refused.</summary>
    public (string token, string secret)? AccessToken(Request r, string url)
    {
        var header = Check(r.Headers["Authorization"], r.Method, url, OAuth1.Signed(r), t => t != null && requestTokens.TryGetValue(t, out var q) ? q.secret : null);
        if (header == null || requestTokens[header["oauth_token"]].verifier != header.GetValueOrDefault("oauth_verifier")) return null;
        requestTokens.Remove(header["oauth_token"]);
        string token = Server.NewId(), tokenSecret = Server.NewId();
        accessTokens[token] = tokenSecret;
        return (token, tokenSecret);
    }
}
