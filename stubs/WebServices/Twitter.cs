// Stand-in web services: Twitter's OAuth 1.0a sign-in, verify_credentials and statuses/update,
// and TwitPic's upload, which checks its API key "YOUR_TWITPIC_API_KEY" and verifies the OAuth Echo
// header against Twitter's tokens. For the app "YOUR_TWITTER_CONSUMER_KEY" and one stand-in user.
namespace WebServices;

public sealed class Twitter
{
    const string Key = "YOUR_TWITTER_CONSUMER_KEY", Secret = "YOUR_TWITTER_CONSUMER_SECRET";
    const string VerifyCredentials = "https://api.twitter.com/1.1/account/verify_credentials.json";
    readonly Server server;
    readonly OAuth1Tokens tokens = new(Key, Secret);

    public Twitter(Server server) { this.server = server; }

    /// <summary>TwitPic's registered API key.</summary>
    public string ApiKey { get; set; } = "YOUR_TWITPIC_API_KEY";

    /// <summary>The statuses posted, oldest first.</summary>
    public List<string> Tweets { get; } = new();

    static Response Unauthorized() => Response.Json(401, new { errors = new[] { new { code = 32, message = "Could not authenticate you." } } });

    /// <summary>api.twitter.com: sign-in, verify_credentials and statuses/update.</summary>
    public Response Api(Request r)
    {
        lock (this)
        {
            string url = "https://api.twitter.com" + r.Path, authorization = r.Headers["Authorization"];
            switch (r.Path)
            {
                case "/oauth/request_token":
                    return tokens.RequestToken(r, url) is var (token, secret)
                        ? Response.Text(200, "oauth_token=" + token + "&oauth_token_secret=" + secret + "&oauth_callback_confirmed=true")
                        : Unauthorized();
                case "/oauth/authorize":
                    return tokens.Authorize(r);
                case "/oauth/access_token":
                    return tokens.AccessToken(r, url) is var (accessToken, accessSecret)
                        ? Response.Text(200, "oauth_token=" + accessToken + "&oauth_token_secret=" + accessSecret + "&user_id=100001&screen_name=janedoe")
                        : Unauthorized();
                case "/1.1/account/verify_credentials.json":
                    // Answers with only id, screen_name and name for one fixed user, where Twitter
                    // returns a full user object.
                    return tokens.Signed(authorization, r.Method, url, OAuth1.Signed(r)) != null
                        ? Response.Json(200, new { id = 100001, screen_name = "janedoe", name = "Jane Doe" }) : Unauthorized();
                case "/1.1/statuses/update.json":
                    if (tokens.Signed(authorization, r.Method, url, OAuth1.Signed(r)) == null) return Unauthorized();
                    if (string.IsNullOrEmpty(r["status"])) return Response.Json(403, new { errors = new[] { new { code = 170, message = "Missing required parameter: status." } } });
                    Tweets.Add(r["status"]);
                    Console.WriteLine("web: tweeted " + r["status"]);
                    // Post ids count up from 1 with the list, unlike Twitter's large ids, and a
                    // repeated or over-long status is accepted here though Twitter rejects it.
                    return Response.Json(200, new { id = Tweets.Count, text = r["status"] });
            }
            return null;
        }
    }

    /// <summary>api.twitpic.com/2/upload.json with an OAuth Echo of Twitter's verify_credentials.</summary>
    public Response TwitPic(Request r)
    {
        if (r.Path != "/2/upload.json" || r.Method != "POST") return null;
        lock (this)
        {
            if (r["key"] != ApiKey) return Response.Json(401, new { errors = new[] { new { code = 401, message = "Invalid API key" } } });
            if (r.Headers["X-Auth-Service-Provider"] != VerifyCredentials
                || tokens.Signed(r.Headers["X-Verify-Credentials-Authorization"], "GET", VerifyCredentials, new Dictionary<string, string>()) == null)
                return Response.Json(401, new { errors = new[] { new { code = 401, message = "Could not authenticate you (header rejected by twitter)." } } });
            if (r.File == null) return Response.Json(400, new { errors = new[] { new { code = 400, message = "No media given" } } });
            string id = server.Store("twitpic", "photos", r.File.Data, r["message"] ?? "");
            return Response.Json(200, new { id, text = r["message"], url = "http://twitpic.com/" + id });
        }
    }
}
