/*
 * Talks to Flickr over OAuth 1.0 with HMAC-SHA1. It checks a stored access token, and when that
 * check fails it runs the request-token, browser authorization and access-token exchange. It also
 * lists the user's photosets and uploads a photo, optionally adding it to a photoset. Most network
 * steps are a pair of async callbacks, one that finishes the request stream and one that reads the
 * response, and results are reported through the inherited _TockenChecked, _AlbumListLoaded,
 * _UploadProgress and _PhotoUploaded calls. Fields carry state between callbacks: the request
 * token pair links the authorization steps, m_userId from the login check feeds LoadAlbumList, and
 * m_memStream, m_albumId and m_tmp_photoid link the upload steps. loadTokenFromServer must follow
 * a completed PrepareWebAuthenticateCB, and LoadAlbumList needs a successful login check first.
 */
using System;
using System.Net;
using System.Windows;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Threading;
using System.Windows.Threading;
using Newtonsoft.Json.Linq;

namespace CameraFX {
	public class FlickREngine : WebserviceBase
	{
		/// <summary>
		/// Holds the whole multipart upload body built by UploadPhoto until UploadPhotoSendCB
		/// copies it into the request; it is closed and set to null once sent or when that copy
		/// fails.
		/// </summary>
		private Stream	m_memStream;
		public String	m_token	 = "";	// the token
		/// <summary>
		/// Secret of the access token in m_token; it forms the second half of the HMAC-SHA1 key for
		/// every signed API call.
		/// </summary>
		public String	m_secret = "";
		private String	m_consumerKey;
		private String	m_consumerSecret;
		private String	m_appUrl;
		/// <summary>
		/// Temporary request token from the request_token step; it goes to the authorize page and
		/// to m_appUrl as sid, while m_otoken_secret signs the access_token exchange.
		/// </summary>
		private String	m_otoken;
		private String	m_otoken_secret;
		/// <summary>
		/// Set by checkTokenCB and getAccessTokenCB; LoadAlbumList sends it as user_id, so it is
		/// empty until a login check has succeeded.
		/// </summary>
		private String	m_userId;
		/// <summary>
		/// Photoset chosen in UploadPhoto and read again in UploadPhotoCB; null or empty means the
		/// upload ends without an album assignment.
		/// </summary>
		private String	m_albumId;
		/// <summary>
		/// Photo id cut from the upload reply, kept so UploadPhotoAddToAlbumSendCB can write it
		/// into the form body.
		/// </summary>
		private String	m_tmp_photoid;

		public FlickREngine(String fToken, String fSecret, String consumerKey, String consumerSecret, String appUrl)
		{
			m_token			= fToken;
			m_secret		= fSecret;
			m_consumerKey	= consumerKey;
			m_consumerSecret= consumerSecret;
			m_appUrl		= appUrl;
			m_otoken		= "";
			m_otoken_secret	= "";
			m_userId		= "";
			m_albumId		= "";
			m_tmp_photoid	= "";
		}

		/// <summary>
		/// The three query-string parameters are also given to the helper because OAuth 1.0 signs
		/// query parameters together with the oauth_ ones; parameters are added in ascending name
		/// order, as they appear in the signature base string, and new ones should keep that order.
		/// </summary>
		public override void checkToken()
		{
			OAuthHelper helper = new OAuthHelper();
			helper.method = "POST";
			helper.prefix = "";
			helper.setMainUrl("https://api.flickr.com/services/rest");

			helper.addElement("format", "json");
			helper.addElement("method", "flickr.test.login");
			helper.addElement("nojsoncallback", "1");
			helper.addElement("oauth_consumer_key", m_consumerKey);
			helper.addSid("oauth_nonce");
			helper.addElement("oauth_signature_method", "HMAC-SHA1");
			helper.addTimestamp("oauth_timestamp");
			helper.addElement("oauth_token", m_token);
			helper.addElement("oauth_version", "1.0");
			// The HMAC-SHA1 key is the consumer secret and the token secret joined by '&', as
			// OAuth 1.0 defines it.
			helper.makeSignature(m_consumerSecret + "&" + m_secret);

			string URL = "https://api.flickr.com/services/rest?nojsoncallback=1&format=json&method=flickr.test.login";
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(URL);
			request.Method = "POST";
			request.Headers["Authorization"] = helper.getHeader();
			request.BeginGetRequestStream(checkTokenSendCB, request);
		}

		/// <summary>
		/// The POST has no body, so the stream is closed right away; a failure here reports the
		/// token as not valid without starting reauthorization.
		/// </summary>
		public void checkTokenSendCB(IAsyncResult result)
		{
			try{
				HttpWebRequest request = (HttpWebRequest)result.AsyncState;
				Stream stream = request.EndGetRequestStream(result);
				stream.Close();
				request.BeginGetResponse(checkTokenCB, request);
			}
			catch(Exception){ _TockenChecked(false); }
		}

		/// <summary>
		/// Any exception, whether a failed HTTP status or a reply without a user object, lands in
		/// the catch, which starts a fresh OAuth request_token exchange instead of reporting
		/// failure.
		/// </summary>
		public void checkTokenCB(IAsyncResult result)
		{
			HttpWebRequest request = (HttpWebRequest)result.AsyncState;
			try{
				HttpWebResponse response = (HttpWebResponse)request.EndGetResponse(result);
				using(var streamReader = new StreamReader(response.GetResponseStream())){
					String respStr = streamReader.ReadToEnd().Trim();
					JObject respParsed = JObject.Parse (respStr);
					m_userId = (string)respParsed["user"] ["id"];
				}
				_TockenChecked(true);
			}
			catch(Exception){
				// ok, seems like the token is not valid anymore
				OAuthHelper helper = new OAuthHelper();
				helper.method = "POST";
				helper.prefix = "";
				helper.setMainUrl("https://www.flickr.com/services/oauth/request_token");

				helper.addElement("oauth_callback", m_appUrl);
				helper.addElement("oauth_consumer_key", m_consumerKey);
				helper.addSid("oauth_nonce");
				helper.addElement("oauth_signature_method", "HMAC-SHA1");
				helper.addTimestamp("oauth_timestamp");
				helper.addElement("oauth_version", "1.0");
				// No token exists yet, so the key is the consumer secret followed by an empty
				// token secret after the '&'.
				helper.makeSignature(m_consumerSecret + "&");

				string URL = "https://www.flickr.com/services/oauth/request_token";
				request = (HttpWebRequest)WebRequest.Create(URL);
				request.Method = "POST";
				request.ContentType = "application/x-www-form-urlencoded";
				request.Headers ["Authorization"] = helper.getHeader();
				request.BeginGetRequestStream(PrepareWebAuthenticateSendCB, request);
			}
		}

		public void PrepareWebAuthenticateSendCB(IAsyncResult result)
		{
			try{
				HttpWebRequest request = (HttpWebRequest)result.AsyncState;
				Stream stream = request.EndGetRequestStream(result);
				stream.Close();
				request.BeginGetResponse(PrepareWebAuthenticateCB, request);
			}
			catch(Exception){ _TockenChecked(false); }
		}

		/// <summary>
		/// Parses the form-encoded request_token reply by fixed positions, so it expects exactly
		/// oauth_callback_confirmed=true, then oauth_token, then oauth_token_secret.
		/// </summary>
		public void PrepareWebAuthenticateCB(IAsyncResult result)
		{
			HttpWebRequest request = (HttpWebRequest)result.AsyncState;
			try{
				HttpWebResponse response = (HttpWebResponse)request.EndGetResponse(result);
				using(var streamReader = new StreamReader(response.GetResponseStream())){
					String respStr = streamReader.ReadToEnd().Trim();
					// For oauth_callback_confirmed=true&oauth_token=AAA&oauth_token_secret=BBB,
					// stripping the prefix leaves oauth_token=AAA&oauth_token_secret=BBB, index is
					// 15, the token is the 3 characters from offset 12 and the secret starts at
					// 15+20=35; a reply in another shape throws or yields wrong values, and
					// exceptions end in _TockenChecked(false).
					respStr = respStr.Substring("oauth_callback_confirmed=true&".Length);
					int index = respStr.IndexOf("&");
					m_otoken			= respStr.Substring("oauth_token=".Length, index-"oauth_token=".Length);
					m_otoken_secret		= respStr.Substring(index+"&oauth_token_secret=".Length, respStr.Length-(index+"&oauth_token_secret=".Length));
				}

				// The message box and browser launch are queued on the application's UI dispatcher
				// so they run on the UI thread; Cancel reports the check as failed, while OK
				// leaves the flow waiting for loadTokenFromServer.
				Dispatcher disp = Deployment.Current.Dispatcher;
				disp.BeginInvoke(delegate() {

					MessageBoxResult result2 = MessageBox.Show ("The FlickR website will be opened. Please authenticate there and press \"Ok\" after authentication.\n\nNote that the back-button does not work in the authentication browser window.", "FlickR Authentication", MessageBoxButton.OKCancel);
					if (result2 == MessageBoxResult.OK)
					{
						// Write permission is requested because uploading and adding to photosets
						// need it.
						String URLToOpen = "https://www.flickr.com/services/oauth/authorize?perms=write&oauth_token=" + m_otoken;
						_OpenWebsite(URLToOpen);
					}
					else
						_TockenChecked(false);
				});
			}
			catch(Exception){ _TockenChecked(false); }
		}

		// call this one after the authentication website was closed.
		public override void loadTokenFromServer()
		{
			// Asks the app's own server for the verifier belonging to the request token, passed as
			// sid, so m_otoken must already be set; this single GET has no request-stream step.
			String URL = m_appUrl + "?sid=" + m_otoken;
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(URL);
			request.Method = "GET";
			request.BeginGetResponse(LoadTokenFromServerCB, request);
		}

		public void LoadTokenFromServerCB(IAsyncResult result)
		{
			HttpWebRequest request = (HttpWebRequest)result.AsyncState;
			try{
				HttpWebResponse response = (HttpWebResponse)request.EndGetResponse(result);
				using(var streamReader = new StreamReader(response.GetResponseStream())){
					// The whole trimmed response body is used as the oauth_verifier.
					String verifier = streamReader.ReadToEnd().Trim();

					OAuthHelper helper = new OAuthHelper();
					helper.method = "POST";
					helper.prefix = "";
					helper.setMainUrl("https://www.flickr.com/services/oauth/access_token");

					helper.addElement("oauth_consumer_key", m_consumerKey);
					helper.addSid("oauth_nonce");
					helper.addElement("oauth_signature_method", "HMAC-SHA1");
					helper.addTimestamp("oauth_timestamp");
					helper.addElement("oauth_token", m_otoken);
					helper.addElement("oauth_verifier", verifier);
					helper.addElement("oauth_version", "1.0");
					// The key now uses the request token secret saved by PrepareWebAuthenticateCB.
					helper.makeSignature(m_consumerSecret + "&" + m_otoken_secret);

					string URL = "https://www.flickr.com/services/oauth/access_token";
					request = (HttpWebRequest)WebRequest.Create(URL);
					request.Method = "POST";
					request.ContentType = "application/x-www-form-urlencoded";
					request.Headers ["Authorization"] = helper.getHeader();
					request.BeginGetRequestStream(getAccessTokenSendCB, request);
				}
			}
			catch(Exception){ _TockenChecked(false); }
		}
		public void getAccessTokenSendCB(IAsyncResult result)
		{
			try{
				HttpWebRequest request = (HttpWebRequest)result.AsyncState;
				Stream stream = request.EndGetRequestStream(result);
				stream.Close();
				request.BeginGetResponse(getAccessTokenCB, request);
			}
			catch(Exception){ _TockenChecked(false); }
		}

		public void getAccessTokenCB(IAsyncResult result)
		{
			HttpWebRequest request = (HttpWebRequest)result.AsyncState;
			try{
				HttpWebResponse response = (HttpWebResponse)request.EndGetResponse(result);
				using(var streamReader = new StreamReader(response.GetResponseStream())){
					String respStr = streamReader.ReadToEnd().Trim();
					// Drops everything before oauth_token; if '&oauth_token=' is missing, IndexOf
					// returns -1 and the +1 keeps the whole string.
					respStr = respStr.Substring(respStr.IndexOf("&oauth_token=")+1);
					int index = respStr.IndexOf("&");
					// index2 ends one character before the second '&': for
					// oauth_token=TT&oauth_token_secret=SS&user_nsid=..., index is 14, the '&'
					// after SS is 21 characters into the remainder, so index2 is 35 and m_secret
					// is Substring(34, 35-(14+19)), which is SS.
					int index2 = index + respStr.Substring(index+1).IndexOf("&");

					m_token				= respStr.Substring("oauth_token=".Length, index-"oauth_token=".Length);
					m_secret			= respStr.Substring(index+"&oauth_token_secret=".Length, index2-(index+"&oauth_token_secret=".Length-1));
					// The value starts right after "&user_nsid=" and is URL-decoded.
					int nsidStart			= respStr.IndexOf("&user_nsid=")+"&user_nsid=".Length;
					// The nsid ends where &username= begins, so the reply must list username after
					// user_nsid.
					int nsidEnd			= respStr.IndexOf("&username=");
					m_userId = HttpUtility.UrlDecode(respStr.Substring(nsidStart, nsidEnd-nsidStart));
				}
				// Runs the login check again with the new token, which refreshes m_userId from
				// test.login and reports the outcome through checkTokenCB.
				checkToken();
			}
			catch(Exception){ _TockenChecked(false); }
		}

		// the request list can contain multiple albums,so needs to loop
		public override void LoadAlbumList()
		{
			OAuthHelper helper = new OAuthHelper();
			helper.method = "POST";
			helper.prefix = "";
			helper.setMainUrl("https://api.flickr.com/services/rest");

			helper.addElement("format", "json");
			helper.addElement("method", "flickr.photosets.getList");
			helper.addElement("nojsoncallback", "1");
			helper.addElement("oauth_consumer_key", m_consumerKey);
			helper.addSid("oauth_nonce");
			helper.addElement("oauth_signature_method", "HMAC-SHA1");
			helper.addTimestamp("oauth_timestamp");
			helper.addElement("oauth_token", m_token);
			helper.addElement("oauth_version", "1.0");
			// user_id sorts after oauth_version, so it is added last; it is also in the query
			// string, and the two values must agree for the signature to match.
			helper.addElement("user_id", m_userId);
			helper.makeSignature(m_consumerSecret + "&" + m_secret);

			string URL = "https://api.flickr.com/services/rest?nojsoncallback=1&format=json&method=flickr.photosets.getList&user_id=" + m_userId;
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(URL);
			request.Method = "POST";
			request.Headers ["Authorization"] = helper.getHeader();
			request.BeginGetRequestStream(LoadAlbumListSendCB, request);
		}

		public void LoadAlbumListSendCB(IAsyncResult result)
		{
			try{
				HttpWebRequest request = (HttpWebRequest)result.AsyncState;
				Stream stream = request.EndGetRequestStream(result);
				stream.Close();
				request.BeginGetResponse(LoadAlbumListCB, request);
			}
			catch(Exception){ _AlbumListLoaded(false); }
		}

		public void LoadAlbumListCB(IAsyncResult result)
		{
			HttpWebRequest request = (HttpWebRequest)result.AsyncState;
			try{
				// The list is replaced before parsing, so after a failure it holds no albums or
				// only those read before the error.
				m_albumList = new List<StringTupple>();
				HttpWebResponse response = (HttpWebResponse)request.EndGetResponse(result);
				using(var streamReader = new StreamReader(response.GetResponseStream())){
					String respStr = streamReader.ReadToEnd().Trim();
					JObject respParsed = JObject.Parse (respStr);
					IEnumerable<JToken> respChildren = respParsed ["photosets"] ["photoset"].Children ();
					foreach( JToken photoset in respChildren){
						// Each photoset becomes a tuple of its title and its id; the id is the
						// value flickr.photosets.addPhoto takes as photoset_id.
						m_albumList.Add( new StringTupple( (string)photoset["title"] ["_content"], (string)photoset["id"] ));
					}
				}
				_AlbumListLoaded(true);
			}
			catch(Exception){ _AlbumListLoaded(false); }
		}

		// not supported by FlickR
		public override void AddAlbum(String name)
		{
		}

		// callback chain for this function
		// upload photo	->	assign to album
		public override void UploadPhoto (String fn, String albumId, String msg)
		{
			// album assignment is separate action, but we need to attach this to the upload callback chain, so store it in a
			// variable temporarily
			m_albumId = albumId;

			// flickr behaves badly on some characters in the filename... e.g.: CameraFX_(20130126_151906)_pq100.jpg does not work, CameraFX_20130126_151906_pq100.jpg works
			msg = msg.Trim();
			msg = msg.Replace("(", "").Replace(")", "");

			OAuthHelper helper = new OAuthHelper();
			helper.method = "POST";
			helper.prefix = "";
			helper.setMainUrl("https://api.flickr.com/services/upload/");

			// if it starts with a + sign, flickr way no get the meta elements right... anyway, better do some encoding and replace + signs with spaces
			helper.addElement (		"description"	, OAuthHelper.EncodeToUpper(msg).Replace ("+", "%20") );
			helper.addElement (		"format"			, "json" );
			helper.addElement (		"is_public"		, "1" );
			helper.addElement (		"nojsoncallback"		, "1" );
			helper.addElement (		"oauth_consumer_key"	, m_consumerKey );
			helper.addSid (			"oauth_nonce" );
			helper.addElement (		"oauth_signature_method", "HMAC-SHA1" );
			helper.addTimestamp (	"oauth_timestamp" );
			helper.addElement (		"oauth_token"			, m_token );
			helper.addElement (		"oauth_version"			, "1.0" );
			helper.addElement (		"title"					, OAuthHelper.EncodeToUpper(msg).Replace ("+", "%20") );
			// The five text fields signed here are sent again, unencoded, as multipart fields
			// below, and the two sets must carry the same values; the file bytes are not part of
			// the signature.
			helper.makeSignature( m_consumerSecret + "&" + m_secret );

			string URL = "https://api.flickr.com/services/upload/";
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(URL);
			// The same boundary value separates every part written below and closes the body.
			request.ContentType = "multipart/form-data; boundary=" + boundary;
			request.Headers ["Authorization"] = helper.getHeader();
			request.Method = "POST";

			// serialize, build POST body
			m_memStream = new MemoryStream();

			var boundarybytes = StringToAscii("\r\n--" + boundary + "\r\n");
			// Each text field begins with CRLF, the boundary and CRLF, so a bare CRLF precedes the
			// first boundary; header and value are separated by a blank line.
			String formitemTemplate = "\r\n--" + boundary + "\r\nContent-Disposition: form-data; name=\"{0}\";\r\n\r\n{1}";

			List<StringTupple> postParameters = new List<StringTupple>();
			postParameters.Add(new StringTupple("description", msg));
			postParameters.Add(new StringTupple("is_public", "1"));
			postParameters.Add(new StringTupple("format", "json"));
			postParameters.Add(new StringTupple("nojsoncallback", "1"));
			postParameters.Add(new StringTupple("title", msg));
			for (int i = 0; i < postParameters.Count; i++) {
				var formitem = string.Format(formitemTemplate, postParameters[i].name, postParameters[i].id);
				byte[] formitembytes = System.Text.Encoding.UTF8.GetBytes(formitem);
				m_memStream.Write(formitembytes, 0, formitembytes.Length);
			}
			// Boundary line that opens the file part after the last text field.
			m_memStream.Write(boundarybytes, 0, boundarybytes.Length);

			String headerTemplate = "Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\nContent-Type: image/jpeg\r\n\r\n";

			// fn is both the filename Flickr sees and the isolated-storage path read below; if the
			// file cannot be opened, the exception reaches the caller of UploadPhoto rather than
			// _PhotoUploaded.
			var header = string.Format(headerTemplate, "photo", fn);
			byte[] headerbytes = System.Text.Encoding.UTF8.GetBytes(header);
			m_memStream.Write(headerbytes, 0, headerbytes.Length);
			using (var store = IsolatedStorageFile.GetUserStoreForApplication())
			using (var fileStream = store.OpenFile(fn, FileMode.Open, FileAccess.Read)) {
				// Copies the file in 1024-byte pieces, so the whole body ends up held in memory.
				byte[] buffer = new byte[1024];
				int bytesRead = 0;
				while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) != 0) {
					m_memStream.Write(buffer, 0, bytesRead);
				}
				var endbytes = StringToAscii("\r\n--" + boundary + "--\r\n");
				m_memStream.Write(endbytes, 0, endbytes.Length);
				fileStream.Close ();
			}
			// ContentLength is the exact size of the finished body and is set before the request
			// stream is opened.
			request.ContentLength = m_memStream.Length;
			request.BeginGetRequestStream (UploadPhotoSendCB, request);
		}

		public void UploadPhotoSendCB(IAsyncResult result)
		{
			try{
				HttpWebRequest request = (HttpWebRequest)result.AsyncState;
				// A failed write still closes the request stream, as it leaves this block.
				using Stream stream = request.EndGetRequestStream(result);
				// Rewinds the buffer that UploadPhoto left positioned at its end.
				m_memStream.Position = 0;

				// fake at first
				_UploadProgress (true, m_memStream.Length, 0);

				byte[] readBuffer = new byte[4096];
				int read = 0;
				int totalBytes = 0;
				// Copies in 4096-byte chunks, reporting the running total before each write; a
				// 10000-byte body reports 4096, 8192 and 10000.
				while ((read = m_memStream.Read (readBuffer, 0, readBuffer.Length)) != 0 )
				{
					totalBytes += read;

					// a real progress cannot be evaluated for such small chuncks, but at least do "fake" progress...
					_UploadProgress (false, m_memStream.Length, totalBytes);
					Thread.Sleep(1);
					stream.Write(readBuffer, 0, read);    // write
				}

				m_memStream.Close ();
				stream.Close ();
				// Clearing the field keeps the catch from closing the buffer again and lets a
				// later upload start a new one.
				m_memStream = null;
				request.BeginGetResponse(UploadPhotoCB, request);
			}
			catch(Exception){
				if (m_memStream != null) m_memStream.Close();
				_PhotoUploaded(false);
			}
		}
		public void UploadPhotoCB(IAsyncResult result)
		{
			HttpWebRequest request = (HttpWebRequest)result.AsyncState;
			try{
				HttpWebResponse response = (HttpWebResponse)request.EndGetResponse(result);
				using(var streamReader = new StreamReader(response.GetResponseStream())){
					String respStr = streamReader.ReadToEnd().Trim();

					//<rsp stat="ok"><photoid>8425349500</photoid></rsp>
					if(m_albumId == null || m_albumId.Length == 0){
						_PhotoUploaded(true);
					}else{ // needs to assign to album?
						// The upload reply is XML, so the id is cut between the photoid tags; if a
						// tag is missing the length goes negative, Substring throws and the catch
						// reports failure.
						int idStart			= respStr.IndexOf("<photoid>")+"<photoid>".Length;
						int idEnd			= respStr.IndexOf ("</photoid>");
						m_tmp_photoid = respStr.Substring(idStart, idEnd-idStart).Trim();

						m_albumId = m_albumId.Trim ();

						OAuthHelper helper = new OAuthHelper();
						helper.method = "POST";
						helper.prefix = "";
						helper.setMainUrl("https://api.flickr.com/services/rest");

						helper.addElement("format", "json");
						helper.addElement("method", "flickr.photosets.addPhoto");
						helper.addElement("nojsoncallback", "1");
						helper.addElement("oauth_consumer_key", m_consumerKey);
						helper.addSid("oauth_nonce");
						helper.addElement("oauth_signature_method", "HMAC-SHA1");
						helper.addTimestamp("oauth_timestamp");
						helper.addElement("oauth_token", m_token);
						helper.addElement("oauth_version", "1.0");

						helper.addElement("photo_id"		, m_tmp_photoid);
						// photo_id and photoset_id sort after oauth_version; they are signed here
						// and also sent in the form body by UploadPhotoAddToAlbumSendCB, so both
						// places must carry the same trimmed values.
						helper.addElement ("photoset_id", m_albumId);

						helper.makeSignature(m_consumerSecret + "&" + m_secret);

						string URL  = "https://api.flickr.com/services/rest?nojsoncallback=1&format=json&method=flickr.photosets.addPhoto";
						request = (HttpWebRequest)WebRequest.Create(URL);
						request.Method = "POST";
						request.ContentType = "application/x-www-form-urlencoded";
						request.Headers ["Authorization"] = helper.getHeader();
						request.BeginGetRequestStream(UploadPhotoAddToAlbumSendCB, request);
					}
				}
			}
			catch(Exception){ _PhotoUploaded(false); }
		}

		public void UploadPhotoAddToAlbumSendCB(IAsyncResult result)
		{
			try{
				HttpWebRequest request = (HttpWebRequest)result.AsyncState;
				Stream stream = request.EndGetRequestStream(result);

				// The ids are URL-encoded because the body is sent as
				// application/x-www-form-urlencoded.
				byte[] body		= System.Text.Encoding.UTF8.GetBytes(String.Format("photo_id={0}&photoset_id={1}",
				                                                                               HttpUtility.UrlEncode(m_tmp_photoid),
				                                                                               HttpUtility.UrlEncode(m_albumId)));
				stream.Write(body, 0, body.Length);
				stream.Close();
				request.BeginGetResponse(UploadPhotoAddToAlbumCB, request);
			}
			catch(Exception){ _PhotoUploaded(false); }
		}

		public void UploadPhotoAddToAlbumCB(IAsyncResult result)
		{
			HttpWebRequest request = (HttpWebRequest)result.AsyncState;
			try{
				m_albumList = new List<StringTupple>();
				HttpWebResponse response = (HttpWebResponse)request.EndGetResponse(result);
				using(var streamReader = new StreamReader(response.GetResponseStream())){
					// The body is read and discarded; success means only that EndGetResponse did
					// not throw, so the status in the reply is not checked.
					streamReader.ReadToEnd();
					//<rsp stat="ok"/>
				}
				_PhotoUploaded(true);
			}
			catch(Exception){ _PhotoUploaded(false); }
		}
	}
}
