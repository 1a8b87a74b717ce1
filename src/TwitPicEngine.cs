/*
 * Runs Twitter's OAuth 1.0a sign-in and the TwitPic photo post as chains of asynchronous
 * HttpWebRequest callbacks, each Begin call passing the request as AsyncState to the next step.
 * checkToken tests the stored token with verify_credentials; when that fails, the callback fetches
 * a request token, asks the user on the UI thread and opens Twitter's authorize page. After that
 * page closes, loadTokenFromServer must be called: it reads the verifier from the app's callback
 * page, trades it for an access token and runs checkToken again. UploadPhoto buffers a multipart
 * body in memory, posts it to TwitPic with OAuth Echo headers, then tweets the message with the
 * returned link; every outcome ends in _TockenChecked or _PhotoUploaded.
 */
using System;
using System.Net;
using System.Windows;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Text;
using System.Windows.Threading;
using Newtonsoft.Json.Linq;

namespace CameraFX {
	/// <summary>
	/// TwitPic behind Twitter's OAuth 1.0a sign-in: the photo goes to TwitPic with an OAuth Echo of
	/// Twitter's credentials, then a tweet of the message and the picture's link.
	/// </summary>
	public class TwitPicEngine : WebserviceBase
	{
		private const String verifyUrl = "https://api.twitter.com/1.1/account/verify_credentials.json";

		/// <summary>
		/// The whole multipart body, built in UploadPhoto and written out in UploadPhotoSendCB,
		/// then dropped.
		/// </summary>
		private MemoryStream	m_memStream;
		public String	m_token	 = "";
		public String	m_secret = "";
		private String	m_apiKey;
		private String	m_consumerKey;
		private String	m_consumerSecret;
		private String	m_appUrl;
		/// <summary>
		/// Request token from request_token; it goes into the authorize URL, keys the lookup on the
		/// callback page and signs the access_token call with m_otoken_secret.
		/// </summary>
		private String	m_otoken;
		private String	m_otoken_secret;
		/// <summary>
		/// The user's message, kept until UploadPhotoCB builds the tweet from it.
		/// </summary>
		private String	m_tmp_message;
		/// <summary>
		/// The encoded form body of the tweet, set before its request stream is asked for so
		/// TweetSendCB can write it.
		/// </summary>
		private String	m_tmp_status;

		public TwitPicEngine(String token, String secret, String apiKey, String consumerKey, String consumerSecret, String appUrl)
		{
			m_token			= token;
			m_secret		= secret;
			m_apiKey		= apiKey;
			m_consumerKey	= consumerKey;
			m_consumerSecret= consumerSecret;
			m_appUrl		= appUrl;
			m_otoken		= "";
			m_otoken_secret	= "";
		}

		// the OAuth elements every signed Twitter call carries
		private OAuthHelper createHelper(String method, String url, String token)
		{
			OAuthHelper helper = new OAuthHelper();
			helper.method = method;
			helper.prefix = "";
			helper.setMainUrl(url);

			helper.addElement("oauth_consumer_key", m_consumerKey);
			helper.addSid("oauth_nonce");
			helper.addElement("oauth_signature_method", "HMAC-SHA1");
			helper.addTimestamp("oauth_timestamp");
			// An empty token leaves oauth_token out, as the request_token call needs, since no
			// token exists yet.
			if (token.Length > 0)
				helper.addElement("oauth_token", token);
			helper.addElement("oauth_version", "1.0");
			return helper;
		}

		// answers such as "oauth_token=T&oauth_token_secret=S" as name/value pairs
		private static Dictionary<String, String> parseResponse(String respStr)
		{
			Dictionary<String, String> values = new Dictionary<String, String>();
			foreach (String pair in respStr.Split('&')) {
				// index > 0 skips pairs without '=' or with an empty name, and a repeated name
				// keeps its last value;
				// "oauth_token=T&oauth_token_secret=S&oauth_callback_confirmed=true" gives three
				// entries.
				int index = pair.IndexOf("=");
				if (index > 0)
					values[pair.Substring(0, index)] = HttpUtility.UrlDecode(pair.Substring(index + 1));
			}
			return values;
		}

		private static String readResponse(IAsyncResult result)
		{
			// The request comes back through AsyncState; EndGetResponse throws on an error status,
			// which each caller catches as a failure.
			HttpWebRequest request = (HttpWebRequest)result.AsyncState;
			HttpWebResponse response = (HttpWebResponse)request.EndGetResponse(result);
			using (var streamReader = new StreamReader(response.GetResponseStream()))
				return streamReader.ReadToEnd().Trim();
		}

		public override void checkToken()
		{
			OAuthHelper helper = createHelper("GET", verifyUrl, m_token);
			// HMAC-SHA1 key is the consumer secret and the token secret joined by "&".
			helper.makeSignature(m_consumerSecret + "&" + m_secret);

			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(verifyUrl);
			request.Method = "GET";
			request.Headers["Authorization"] = helper.getHeader();
			request.BeginGetResponse(checkTokenCB, request);
		}

		public void checkTokenCB(IAsyncResult result)
		{
			try{
				// Any failure here, a network error as well as a rejected token, starts a new
				// sign-in.
				readResponse(result);
				_TockenChecked(true);
			}
			catch(Exception){
				// the token is not valid (anymore): ask Twitter for a request token to sign in with
				OAuthHelper helper = createHelper("POST", "https://api.twitter.com/oauth/request_token", "");
				helper.addElement("oauth_callback", m_appUrl);
				// The key ends in "&" because there is no token secret yet.
				helper.makeSignature(m_consumerSecret + "&");

				HttpWebRequest request = (HttpWebRequest)WebRequest.Create("https://api.twitter.com/oauth/request_token");
				request.Method = "POST";
				request.ContentType = "application/x-www-form-urlencoded";
				request.Headers["Authorization"] = helper.getHeader();
				// This POST has an empty body; the stream is only opened so the next callback can
				// close it and ask for the response.
				request.BeginGetRequestStream(PrepareWebAuthenticateSendCB, request);
			}
		}

		public void PrepareWebAuthenticateSendCB(IAsyncResult result)
		{
			try{
				HttpWebRequest request = (HttpWebRequest)result.AsyncState;
				request.EndGetRequestStream(result).Close();
				request.BeginGetResponse(PrepareWebAuthenticateCB, request);
			}
			catch(Exception){ _TockenChecked(false); }
		}

		public void PrepareWebAuthenticateCB(IAsyncResult result)
		{
			try{
				Dictionary<String, String> values = parseResponse(readResponse(result));
				// A missing key throws KeyNotFoundException, which reports the check as failed.
				m_otoken			= values["oauth_token"];
				m_otoken_secret		= values["oauth_token_secret"];

				// The callback runs off the UI thread, so the message box and the website are
				// dispatched to it.
				Deployment.Current.Dispatcher.BeginInvoke(delegate() {
					MessageBoxResult result2 = MessageBox.Show ("The Twitter website will be opened. Please authenticate there and press \"Ok\" after authentication.\n\nNote that the back-button does not work in the authentication browser window.", "Twitter Authentication", MessageBoxButton.OKCancel);
					if (result2 == MessageBoxResult.OK)
						_OpenWebsite("https://api.twitter.com/oauth/authorize?oauth_token=" + m_otoken);
					else
						_TockenChecked(false);
				});
			}
			catch(Exception){ _TockenChecked(false); }
		}

		// call this one after the authentication website was closed.
		public override void loadTokenFromServer()
		{
			// The verifier is fetched from the app's own callback page, keyed by the request token.
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(m_appUrl + "?sid=" + m_otoken);
			request.Method = "GET";
			request.BeginGetResponse(LoadTokenFromServerCB, request);
		}

		public void LoadTokenFromServerCB(IAsyncResult result)
		{
			try{
				// The whole trimmed body of the callback page is taken as the verifier.
				String verifier = readResponse(result);

				OAuthHelper helper = createHelper("POST", "https://api.twitter.com/oauth/access_token", m_otoken);
				helper.addElement("oauth_verifier", verifier);
				// This call is signed with the request token's secret, not the access token's.
				helper.makeSignature(m_consumerSecret + "&" + m_otoken_secret);

				HttpWebRequest request = (HttpWebRequest)WebRequest.Create("https://api.twitter.com/oauth/access_token");
				request.Method = "POST";
				request.ContentType = "application/x-www-form-urlencoded";
				request.Headers["Authorization"] = helper.getHeader();
				request.BeginGetRequestStream(getAccessTokenSendCB, request);
			}
			catch(Exception){ _TockenChecked(false); }
		}

		public void getAccessTokenSendCB(IAsyncResult result)
		{
			try{
				HttpWebRequest request = (HttpWebRequest)result.AsyncState;
				request.EndGetRequestStream(result).Close();
				request.BeginGetResponse(getAccessTokenCB, request);
			}
			catch(Exception){ _TockenChecked(false); }
		}

		public void getAccessTokenCB(IAsyncResult result)
		{
			try{
				Dictionary<String, String> values = parseResponse(readResponse(result));
				// The new access token replaces the one given to the constructor; both are public
				// fields and can be read after the check.
				m_token		= values["oauth_token"];
				m_secret	= values["oauth_token_secret"];
				// verify_credentials with the new token reports the result
				checkToken();
			}
			catch(Exception){ _TockenChecked(false); }
		}

		// TwitPic has no albums; the page goes straight to the message
		public override void LoadAlbumList()
		{
		}

		// TwitPic has no albums
		public override void AddAlbum(String name)
		{
		}

		// callback chain for this function
		// upload photo to TwitPic	->	tweet the message with the picture's link
		public override void UploadPhoto(String fn, String albumId, String msg)
		{
			// Kept for UploadPhotoCB, which builds the tweet after TwitPic answers.
			m_tmp_message = msg;

			// OAuth Echo: TwitPic checks these credentials with Twitter, so they are signed for a
			// GET of verify_credentials.
			OAuthHelper echo = createHelper("GET", verifyUrl, m_token);
			// The prefix puts the realm at the head of the Echo header.
			echo.prefix = "realm=\"http://api.twitter.com/\", ";
			echo.makeSignature(m_consumerSecret + "&" + m_secret);

			HttpWebRequest request = (HttpWebRequest)WebRequest.Create("https://api.twitpic.com/2/upload.json");
			request.Method = "POST";
			request.ContentType = "multipart/form-data; boundary=" + boundary;
			// The URL TwitPic should call must match the URL the Echo signature was made for.
			request.Headers["X-Auth-Service-Provider"] = verifyUrl;
			request.Headers["X-Verify-Credentials-Authorization"] = echo.getHeader();

			// serialize, build POST body
			m_memStream = new MemoryStream();
			// Each text field becomes a part; for the key this gives "--B\r\nContent-Disposition:
			// form-data; name=\"key\"\r\n\r\nKEY\r\n" with B the boundary.
			String formitemTemplate = "--" + boundary + "\r\nContent-Disposition: form-data; name=\"{0}\"\r\n\r\n{1}\r\n";
			byte[] fields = Encoding.UTF8.GetBytes(String.Format(formitemTemplate, "key", m_apiKey) + String.Format(formitemTemplate, "message", msg) +
				"--" + boundary + "\r\nContent-Disposition: form-data; name=\"media\"; filename=\"" + fn + "\"\r\nContent-Type: image/jpeg\r\n\r\n");
			m_memStream.Write(fields, 0, fields.Length);
			using (var store = IsolatedStorageFile.GetUserStoreForApplication())
			using (var fileStream = store.OpenFile(fn, FileMode.Open, FileAccess.Read)) {
				// The whole photo is copied into memory before the request starts.
				fileStream.CopyTo(m_memStream);
			}
			// The leading CRLF ends the media part; the boundary followed by "--" ends the body.
			byte[] end = Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");
			m_memStream.Write(end, 0, end.Length);

			request.BeginGetRequestStream(UploadPhotoSendCB, request);
		}

		public void UploadPhotoSendCB(IAsyncResult result)
		{
			try{
				HttpWebRequest request = (HttpWebRequest)result.AsyncState;
				// The buffered body is written to the request stream here and released only after
				// the write returns.
				writeWithProgress(m_memStream, request.EndGetRequestStream(result));
				m_memStream = null;
				request.BeginGetResponse(UploadPhotoCB, request);
			}
			catch(Exception){ _PhotoUploaded(false); }
		}

		public void UploadPhotoCB(IAsyncResult result)
		{
			try{
				//{"id":"1lacuz","text":"…","url":"http://twitpic.com/1lacuz",…}
				String url = (string)JObject.Parse(readResponse(result))["url"];

				// the status is signed as sent, already encoded
				String status = OAuthHelper.EncodeToUpper(m_tmp_message + " " + url).Replace("+", "%20");
				OAuthHelper helper = createHelper("POST", "https://api.twitter.com/1.1/statuses/update.json", m_token);
				helper.addElement("status", status);
				helper.makeSignature(m_consumerSecret + "&" + m_secret);

				HttpWebRequest request = (HttpWebRequest)WebRequest.Create("https://api.twitter.com/1.1/statuses/update.json");
				request.Method = "POST";
				request.ContentType = "application/x-www-form-urlencoded";
				request.Headers["Authorization"] = helper.getHeader();
				// Set before BeginGetRequestStream so TweetSendCB finds it.
				m_tmp_status = "status=" + status;
				request.BeginGetRequestStream(TweetSendCB, request);
			}
			catch(Exception){ _PhotoUploaded(false); }
		}

		public void TweetSendCB(IAsyncResult result)
		{
			try{
				HttpWebRequest request = (HttpWebRequest)result.AsyncState;
				Stream stream = request.EndGetRequestStream(result);
				byte[] body = Encoding.UTF8.GetBytes(m_tmp_status);
				stream.Write(body, 0, body.Length);
				stream.Close();
				request.BeginGetResponse(TweetCB, request);
			}
			catch(Exception){ _PhotoUploaded(false); }
		}

		public void TweetCB(IAsyncResult result)
		{
			try{
				// The body is only read to finish the call; an error status throws and reports
				// failure.
				readResponse(result);
				_PhotoUploaded(true);
			}
			catch(Exception){ _PhotoUploaded(false); }
		}
	}
}
