/*
 * Talks to Picasa Web Albums with a bearer token from Google's OAuth 2.0 sign-in, each operation a
 * chain of asynchronous request callbacks ending in a base-class callback. checkToken tests the
 * stored token. When that check fails, it asks the user and opens the consent page with a fresh
 * sid as state. When loadTokenFromServer is called later, it fetches the code from the relay at
 * m_appUrl, trades it for a token and runs checkToken again. m_tmp_code, m_tmp_albumname,
 * m_memStream and sid carry state from one step of a chain to the next, so a chain expects no
 * second one of its kind to start before it ends.
 */
using System;
using System.IO;
using System.Net;
using System.Windows;
using System.Collections.Generic;
using System.IO.IsolatedStorage;
using System.Security;
using System.Text;
using System.Windows.Threading;

using Newtonsoft.Json.Linq;


namespace CameraFX {
    /// <summary>
    /// Picasa Web Albums behind Google's OAuth 2.0 sign-in: token check, album listing, album
    /// creation and photo upload, with results reported through base-class callbacks.
    /// </summary>
    public class PicasaEngine : WebserviceBase {

        /// <summary>
        /// The signed-in user's feed: album listing and album creation use it as is, and uploads
        /// append /albumid/ and the album.
        /// </summary>
        private const string feedUrl = "https://picasaweb.google.com/data/feed/api/user/default";

        private string m_clientId;
        private string m_clientSecret;
        /// <summary>
        /// Sent as redirect_uri in both the consent request and the code exchange, and also queried
        /// with ?sid= for the code.
        /// </summary>
        private string m_appUrl;

        /// <summary>
        /// Replaced in GetTokenCB; createRequest sends it as the Bearer credential on every data
        /// call.
        /// </summary>
        public string m_token { get; set; }

        /// <summary>
        /// Carry the code and the new album's name from one callback to the next.
        /// </summary>
        private string m_tmp_code;
        private string m_tmp_albumname;

        /// <summary>
        /// The whole pending upload body; it is dropped once written to the request.
        /// </summary>
        private MemoryStream m_memStream;

        /// <summary>
        /// Empty until the consent page is opened, so loadTokenFromServer only finds a code after a
        /// checkToken that went that way.
        /// </summary>
        private string sid = "";

        public PicasaEngine(string token, string clientId, string clientSecret, string appUrl) {
            this.m_token = token;
            this.m_clientId = clientId;
            this.m_clientSecret = clientSecret;
            this.m_appUrl = appUrl;
        }

        /* check to see if token is valid */
        override public void checkToken() {
            // The token rides in the query string; an invalid or expired one gets an error status,
            // which EndGetResponse raises as an exception.
            string url = "https://www.googleapis.com/oauth2/v1/tokeninfo?access_token=" + m_token;
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "GET";
            req.BeginGetResponse(new AsyncCallback(CheckTokenCB), req);
        }

        public void CheckTokenCB(IAsyncResult result) {
            HttpWebRequest req = (HttpWebRequest)result.AsyncState;
            try {
                HttpWebResponse response = (HttpWebResponse)req.EndGetResponse(result);
                response.Close();

                // Success is reported on the response callback's thread; only the failure path
                // goes through the dispatcher.
                _TockenChecked(true);
            } catch (Exception) {
                // Any failure here, a network error as much as a rejected token, leads to the
                // sign-in prompt.
                Dispatcher dispatcher = Deployment.Current.Dispatcher;
                // MessageBox.Show needs the UI thread, hence BeginInvoke.
                dispatcher.BeginInvoke(delegate {
                        MessageBoxResult mb = MessageBox.Show(
                        "The Google website will be opened. Please authenticate there and press \"Ok\" after authentication.\n\n" +
                        "Note that the back-button does not work in the authentication browser window.",
                        "Google Authentication", MessageBoxButton.OKCancel);
                        if (mb == MessageBoxResult.OK) {
                            // The relay keeps the authorisation code under this session id.
                            sid = getSid();
                            // response_type=code asks for an authorization code, not a token; the
                            // redirect and scope are URL-encoded, and state carries the sid the
                            // relay files the code under.
                            string url = "https://accounts.google.com/o/oauth2/auth?client_id=" + m_clientId + "&redirect_uri=" + HttpUtility.UrlEncode(m_appUrl) + "&scope=" + HttpUtility.UrlEncode("https://picasaweb.google.com/data/") + "&response_type=code&state=" + sid;
                            _OpenWebsite(url);
                            // No result is reported on OK: the chain resumes when
                            // loadTokenFromServer is called, and _TockenChecked(false) below is
                            // only for Cancel.
                            return;
                        }
                        _TockenChecked(false);
                    }
                );
            }
        }

        override public void loadTokenFromServer() {
            string url = m_appUrl + "?sid=" + sid;
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "GET";
            req.BeginGetResponse(new AsyncCallback(LoadCodeFromServerCB), req);
        }

        public void LoadCodeFromServerCB(IAsyncResult result) {
            HttpWebRequest req = (HttpWebRequest)result.AsyncState;
            try {
                HttpWebResponse response = (HttpWebResponse)req.EndGetResponse(result);

                using (var sr = new StreamReader(response.GetResponseStream())) {
                    // The whole trimmed body is taken as the code.
                    m_tmp_code = sr.ReadToEnd().Trim();
                }

                // the authorisation code is traded for a token
                HttpWebRequest tokenReq = (HttpWebRequest)WebRequest.Create("https://accounts.google.com/o/oauth2/token");
                tokenReq.Method = "POST";
                tokenReq.ContentType = "application/x-www-form-urlencoded";
                // The body is written in GetTokenSendCB once the request stream is ready.
                tokenReq.BeginGetRequestStream(new AsyncCallback(GetTokenSendCB), tokenReq);
            } catch (Exception) {
                _TockenChecked(false);
            }
        }

        public void GetTokenSendCB(IAsyncResult result) {
            try {
                HttpWebRequest req = (HttpWebRequest)result.AsyncState;
                Stream stream = req.EndGetRequestStream(result);

                // Each value is form-encoded; redirect_uri has to equal the one sent to the
                // consent page for the exchange to be accepted.
                byte[] buffer = Encoding.UTF8.GetBytes(String.Format("code={0}&client_id={1}&client_secret={2}&redirect_uri={3}&grant_type=authorization_code",
                    HttpUtility.UrlEncode(m_tmp_code),
                    HttpUtility.UrlEncode(m_clientId),
                    HttpUtility.UrlEncode(m_clientSecret),
                    HttpUtility.UrlEncode(m_appUrl)));

                stream.Write(buffer, 0, buffer.Length);
                // Closing the stream ends the body before the response is asked for.
                stream.Close();

                req.BeginGetResponse(new AsyncCallback(GetTokenCB), req);
            } catch (Exception) {
                _TockenChecked(false);
            }
        }

        public void GetTokenCB(IAsyncResult result) {
            HttpWebRequest req = (HttpWebRequest)result.AsyncState;
            try {
                HttpWebResponse response = (HttpWebResponse)req.EndGetResponse(result);

                using (var sr = new StreamReader(response.GetResponseStream())) {
                    JObject obj = JObject.Parse(sr.ReadToEnd().Trim());
                    // A reply without access_token sets m_token to null.
                    m_token = (string)obj["access_token"];
                }
                // A fetched token is verified again rather than trusted, as Facebook's is.
                checkToken();
            } catch (Exception) {
                _TockenChecked(false);
            }
        }

        // every Picasa call carries the token and asks for version 2 of the data API
        private HttpWebRequest createRequest(string url, string method) {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = method;
            // Bearer carries the OAuth 2.0 token; GData-Version 2 selects the data API version
            // whose JSON fields the callbacks read.
            req.Headers["Authorization"] = "Bearer " + m_token;
            req.Headers["GData-Version"] = "2";
            return req;
        }

        override public void LoadAlbumList() {
            // alt=json returns the feed as JSON instead of Atom.
            HttpWebRequest req = createRequest(feedUrl + "?alt=json", "GET");
            req.BeginGetResponse(new AsyncCallback(LoadAlbumListCB), req);
        }

        public void LoadAlbumListCB(IAsyncResult result) {
            HttpWebRequest req = (HttpWebRequest)result.AsyncState;
            try {
                HttpWebResponse response = (HttpWebResponse)req.EndGetResponse(result);

                // Replaced before parsing, so after a failure it holds whatever entries were read
                // before the error.
                m_albumList = new List<StringTupple>();
                using (var sr = new StreamReader(response.GetResponseStream())) {
                    JObject obj = JObject.Parse(sr.ReadToEnd().Trim());

                    // A user without albums gets a feed without entries.
                    JToken entries = obj["feed"]["entry"];
                    if (entries != null) {
                        foreach (var item in entries.Children()) {
                            // In this JSON form each text value sits under "$t"; each album
                            // becomes (title, id).
                            m_albumList.Add(new StringTupple((string)item["title"]["$t"], (string)item["gphoto$id"]["$t"]));
                        }
                    }
                }
                _AlbumListLoaded(true);
            } catch (Exception) {
                _AlbumListLoaded(false);
            }
        }

        override public void AddAlbum(string name) {
            HttpWebRequest req = createRequest(feedUrl + "?alt=json", "POST");
            req.ContentType = "application/atom+xml";
            // Kept in a field because the Atom body is only written once the request stream is
            // ready.
            this.m_tmp_albumname = name;
            req.BeginGetRequestStream(new AsyncCallback(AddAlbumSendCB), req);
        }

        public void AddAlbumSendCB(IAsyncResult result) {
            try {
                HttpWebRequest req = (HttpWebRequest)result.AsyncState;
                Stream stream = req.EndGetRequestStream(result);

                // SecurityElement.Escape keeps the name from breaking the XML, e.g. "A & B"
                // becomes "A &amp; B"; new albums are created private.
                byte[] buffer = Encoding.UTF8.GetBytes(
                    "<entry xmlns='http://www.w3.org/2005/Atom' xmlns:gphoto='http://schemas.google.com/photos/2007'>" +
                    "<title type='text'>" + SecurityElement.Escape(m_tmp_albumname) + "</title>" +
                    "<gphoto:access>private</gphoto:access>" +
                    "<category scheme='http://schemas.google.com/g/2005#kind' term='http://schemas.google.com/photos/2007#album'/>" +
                    "</entry>");

                stream.Write(buffer, 0, buffer.Length);
                stream.Close();

                req.BeginGetResponse(new AsyncCallback(AddAlbumCB), req);
            } catch (Exception) {
                // An empty id tells the caller the album was not created.
                _AlbumAdded("");
            }
        }

        public void AddAlbumCB(IAsyncResult result) {
            HttpWebRequest req = (HttpWebRequest)result.AsyncState;
            try {
                HttpWebResponse response = (HttpWebResponse)req.EndGetResponse(result);

                string id = "";
                using (var sr = new StreamReader(response.GetResponseStream())) {
                    JObject obj = JObject.Parse(sr.ReadToEnd().Trim());
                    // The new album's id, in the form that UploadPhoto's albumId takes.
                    id = (string)obj["entry"]["gphoto$id"]["$t"];
                }
                _AlbumAdded(id);
            } catch (Exception) {
                _AlbumAdded("");
            }
        }

        override public void UploadPhoto(string fn, string albumId, string msg) {
            // An empty album id uploads to the user's default album.
            string url = feedUrl + "/albumid/" + (String.IsNullOrEmpty(albumId) ? "default" : albumId) + "?alt=json";
            HttpWebRequest req = createRequest(url, "POST");
            // boundary comes from the base class and separates the two parts built below.
            req.ContentType = "multipart/related; boundary=" + boundary;

            // The body is built in memory first so its total length is known and progress can be
            // reported against it: the photo's Atom entry, then the JPEG.
            m_memStream = new MemoryStream();
            // The first part is the Atom entry, with the file name as title and msg as summary,
            // both escaped; after it comes the header of the second part, the JPEG.
            byte[] entry = Encoding.UTF8.GetBytes("--" + boundary + "\r\nContent-Type: application/atom+xml\r\n\r\n" +
                "<entry xmlns='http://www.w3.org/2005/Atom'>" +
                "<title>" + SecurityElement.Escape(fn) + "</title>" +
                "<summary>" + SecurityElement.Escape(msg) + "</summary>" +
                "<category scheme='http://schemas.google.com/g/2005#kind' term='http://schemas.google.com/photos/2007#photo'/>" +
                "</entry>\r\n--" + boundary + "\r\nContent-Type: image/jpeg\r\n\r\n");
            m_memStream.Write(entry, 0, entry.Length);

            // Read synchronously from isolated storage; a missing file throws here, to
            // UploadPhoto's caller, not through _PhotoUploaded.
            using (var file = IsolatedStorageFile.GetUserStoreForApplication()) {
                using (var fs = file.OpenFile(fn, FileMode.Open, FileAccess.Read)) {
                    fs.CopyTo(m_memStream);
                }
            }
            // The closing boundary ends in "--".
            byte[] end = Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");
            m_memStream.Write(end, 0, end.Length);

            req.BeginGetRequestStream(new AsyncCallback(UploadPhotoSendCB), req);
        }

        public void UploadPhotoSendCB(IAsyncResult result) {
            try {
                HttpWebRequest req = (HttpWebRequest)result.AsyncState;
                writeWithProgress(m_memStream, req.EndGetRequestStream(result));
                // Released once copied into the request.
                m_memStream = null;
                req.BeginGetResponse(new AsyncCallback(UploadPhotoCB), req);
            } catch (Exception) {
                _PhotoUploaded(false);
            }
        }

        public void UploadPhotoCB(IAsyncResult result) {
            HttpWebRequest req = (HttpWebRequest)result.AsyncState;
            try {
                HttpWebResponse response = (HttpWebResponse)req.EndGetResponse(result);
                // Any success status counts; the reply body is not read.
                response.Close();

                _PhotoUploaded(true);
            } catch (Exception) {
                _PhotoUploaded(false);
            }
        }
    }
}
