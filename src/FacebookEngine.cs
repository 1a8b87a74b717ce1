/*
 * Talks to the Facebook Graph API over HTTP with asynchronous begin/end request pairs: each public
 * starter sets an engine state, builds a request from the stored token, and a matching callback
 * parses the reply and reports through the base-class notifiers. Token handling starts with
 * checkToken; if that fails the user is prompted on the UI thread and sent to the OAuth dialog,
 * and loadTokenFromServer later fetches the token with the same session id and checks it again.
 * Adding an album and uploading a photo each run in two stages: write the body once the request
 * stream is ready, then read the response. The temporary fields and the memory stream carry data
 * between those stages, so each operation relies on them staying unchanged until its last callback
 * runs.
 */
using System;
using System.IO;
using System.Net;
using System.Windows;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Windows.Controls;
using System.IO.IsolatedStorage;
using System.Text;
using System.Threading;
using System.Windows.Threading;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace CameraFX {
    public class FacebookEngine : WebserviceBase {

        /// <summary>
        /// Each public starter method sets the matching value in m_engineState before issuing its
        /// request.
        /// </summary>
        private enum EngineState { 
            State_CheckToken,
            State_LoadTokenFromServer,
            State_LoadAlbumList,
            State_AddAlbum,
            State_UploadPhoto
        }

        private string m_appId;
        private string m_appUrl;
        private EngineState m_engineState;

        /// <summary>
        /// Sent as a query parameter or form field on every Graph call; LoadTokenFromServerCB
        /// replaces it with the trimmed body of the server reply.
        /// </summary>
        public string m_token { get; set; }
        /// <summary>
        /// Filled from the "id" field of the /me reply when the token checks out.
        /// </summary>
        public string m_fbUserId;

        /// <summary>
        /// Holds the album name for AddAlbum but the album id for UploadPhoto.
        /// </summary>
        private string m_tmp_albumname;

        private string m_tmp_fn;
        private string m_tmp_message;

        /// <summary>
        /// The whole multipart body, built in UploadPhoto and replayed chunk by chunk in
        /// UploadPhotoSendCB.
        /// </summary>
        private Stream m_memStream;

        /// <summary>
        /// Stays empty until the user accepts the authentication prompt; it is then sent as the
        /// OAuth state and later appended to m_appUrl to fetch the token.
        /// </summary>
        private string sid = "";

        public FacebookEngine(string token, string appId, string appUrl) {
            this.m_token = token;
            this.m_appId = appId;
            this.m_appUrl = appUrl;
        }

        /* check to see if token is valid */
        override public void checkToken() {
            string url = "https://graph.facebook.com/me?access_token="+m_token;
            m_engineState = EngineState.State_CheckToken;
            HttpWebRequest req = (HttpWebRequest)HttpWebRequest.Create(url);
            req.Method = "GET";
            req.BeginGetResponse(new AsyncCallback(CheckTokenCB), req);
        }

        /// <summary>
        /// Any exception, whether a network failure, an HTTP error status raised by EndGetResponse
        /// or unparsable JSON, is treated as an invalid token and leads to the authentication
        /// prompt.
        /// </summary>
        public void CheckTokenCB(IAsyncResult result) {
            HttpWebRequest req = (HttpWebRequest)result.AsyncState;
            try {
                HttpWebResponse response = (HttpWebResponse)req.EndGetResponse(result);

                using (var sr = new StreamReader(response.GetResponseStream())) {
                    string json = sr.ReadToEnd().Trim();
                    JObject obj = JObject.Parse(json);
                    
                    m_fbUserId = (string)obj["id"];
                }

                _TockenChecked(true);
            } catch (Exception) {
                // The callback runs off the UI thread, so the message box has to be shown through
                // the dispatcher.
                Dispatcher dispatcher = Deployment.Current.Dispatcher;
                dispatcher.BeginInvoke(delegate {
                        MessageBoxResult mb = MessageBox.Show(
                        "The Facebook website will be opened. Please authenticate there and press \"Ok\" after authentication.\n\n" +
                        "Note that the back-button does not work in the authentication browser window.",
                        "Facebook Authentication", MessageBoxButton.OKCancel);
                        // On OK the website opens and nothing is reported yet; the outcome comes
                        // later through loadTokenFromServer. Cancel reports failure at once.
                        if (mb == MessageBoxResult.OK) {
                            sid = getSid(); //unique session id
                            // The sid is passed as the state parameter so the same value can
                            // identify this login when the token is fetched.
                            string url = "https://www.facebook.com/dialog/oauth?client_id=" + m_appId + "&redirect_uri=" + HttpUtility.UrlEncode(m_appUrl) + "&scope=create_event,offline_access,publish_stream,read_stream,user_about_me,user_photos&state=" + sid;
                            _OpenWebsite(url);
                            return;
                        }
                        _TockenChecked(false);
                    }
                );
            }
        }

        override public void loadTokenFromServer() {
            m_engineState = EngineState.State_LoadTokenFromServer;
            // The address is m_appUrl, the same one used as redirect_uri, with "=" and the sid
            // appended; the whole reply body is taken as the token.
            string url = m_appUrl+"="+sid;
            HttpWebRequest req = (HttpWebRequest)HttpWebRequest.Create(url);
            req.Method = "GET";
            req.BeginGetResponse(new AsyncCallback(LoadTokenFromServerCB), req);
        }

        public void LoadTokenFromServerCB(IAsyncResult result) {
            HttpWebRequest req = (HttpWebRequest)result.AsyncState;
            try {
                HttpWebResponse response = (HttpWebResponse)req.EndGetResponse(result);

                using (var sr = new StreamReader(response.GetResponseStream())) {
                    m_token = sr.ReadToEnd().Trim();
                }
                // Rechecks the fetched token so m_fbUserId is filled and the result is reported
                // from CheckTokenCB; a token that still fails there brings the prompt up again.
                checkToken();
            } catch (Exception) {
                _TockenChecked(false);
            }
        }

        override public void LoadAlbumList() {
            m_engineState = EngineState.State_LoadAlbumList;
            // The limit of 100 caps the list at one page of at most 100 albums; no further pages
            // are requested.
            string url = "https://graph.facebook.com/me/albums?access_token=" + m_token + "&limit=100&fields=id,name,type";
            HttpWebRequest req = (HttpWebRequest)HttpWebRequest.Create(url);
            req.Method = "GET";
            req.BeginGetResponse(new AsyncCallback(LoadAlbumListCB), req);
        }

        public void LoadAlbumListCB(IAsyncResult result) {
            HttpWebRequest req = (HttpWebRequest)result.AsyncState;
            try {
                HttpWebResponse response = (HttpWebResponse)req.EndGetResponse(result);

                // The list is replaced before parsing, so a failure part-way leaves a partly
                // filled list while reporting false.
                m_albumList = new List<StringTupple>();
                using (var sr = new StreamReader(response.GetResponseStream())) {
                    string json = sr.ReadToEnd().Trim();
                    JObject obj = JObject.Parse(json);

                    IEnumerable<JToken> list = obj["data"].Children();

                    foreach (var item in list) {
                        // StringTupple takes the display name first and the album id second.
                        m_albumList.Add(new StringTupple((string)item["name"], (string)item["id"]));
                    }

                    _AlbumListLoaded(true);
                }
            } catch (Exception) {
                _AlbumListLoaded(false);
            }
        }

        override public void AddAlbum(string name) {
            m_engineState = EngineState.State_AddAlbum;
            string url = "https://graph.facebook.com/me/albums";
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST";
            req.ContentType = "application/x-www-form-urlencoded";
            this.m_tmp_albumname = name;
            // The form body needs the request stream, so it is written in AddAlbumSendCB; the name
            // waits in m_tmp_albumname until then.
            req.BeginGetRequestStream(new AsyncCallback(AddAlbumSendCB), req);
        }

        public void AddAlbumSendCB(IAsyncResult result) {
            try {
                HttpWebRequest req = (HttpWebRequest)result.AsyncState;
                Stream stream = req.EndGetRequestStream(result);

                // The message field is sent empty; token and name are URL-encoded so characters
                // such as "&" or spaces in the name cannot break the form.
                byte[] buffer = System.Text.Encoding.UTF8.GetBytes(String.Format("access_token={0}&message=&name={1}",
                    HttpUtility.UrlEncode(m_token),
                    HttpUtility.UrlEncode(this.m_tmp_albumname)));

                stream.Write(buffer, 0, buffer.Length);
                stream.Close();

                req.BeginGetResponse(new AsyncCallback(AddAlbumCB), req);
            } catch (Exception) {
                // An empty id is the failure signal, the same one AddAlbumCB uses.
                _AlbumAdded("");
            }
        }

        public void AddAlbumCB(IAsyncResult result) {
            HttpWebRequest req = (HttpWebRequest)result.AsyncState;
            try {
                HttpWebResponse response = (HttpWebResponse)req.EndGetResponse(result);

                string id = "";
                using (var sr = new StreamReader(response.GetResponseStream())) {
                    string json = sr.ReadToEnd().Trim();
                    JObject obj = JObject.Parse(json);
                    id = (string)obj["id"];
                }

                _AlbumAdded(id);
            } catch (Exception) {
                _AlbumAdded("");
            }
        }

        override public void UploadPhoto(string fn, string albumId, string msg) {

            m_engineState = EngineState.State_UploadPhoto;
            this.m_tmp_albumname = albumId;
            this.m_tmp_fn = fn;
            this.m_tmp_message = msg;

            string url;
            // A null or empty album id posts to the user's default photos endpoint instead of a
            // specific album.
            if (albumId == null || albumId.Length == 0) {
                url = "https://graph.facebook.com/me/photos";
            } else {
                url = "https://graph.facebook.com/" + albumId + "/photos";
            }
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.ContentType = "multipart/form-data; boundary=" + boundary;
            req.Method = "POST";

            m_memStream = new MemoryStream();
            byte[] start = WebserviceBase.StringToAscii("\r\n--" + boundary + "\r\n");
            // Each text field is written as a boundary line, a Content-Disposition header, a blank
            // line and the value, ahead of the file part.
            string formdataTemplate = "\r\n--" + boundary + "\r\nContent-Disposition: form-data; name=\"{0}\";\r\n\r\n{1}";
            List<StringTupple> lstFields = new List<StringTupple>()
          {
              new StringTupple("access_token", m_token),
              new StringTupple("message", msg),
          };
            for (int i = 0; i < lstFields.Count; i++) {
                string stritem = string.Format(formdataTemplate, lstFields[i].name, lstFields[i].id);
                byte[] bytesItem = System.Text.Encoding.UTF8.GetBytes(stritem);
                m_memStream.Write(bytesItem, 0, bytesItem.Length);
            }

            // A boundary line separates the last text field from the file part.
            m_memStream.Write(start, 0, start.Length);

            string headerTemplate = "Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\nContent-Type: application/octet-stream\r\n\r\n";
            // The filename in the part header is the isolated-storage path exactly as passed in.
            string header = string.Format(headerTemplate, "source", fn);
            byte[] headerbytes = System.Text.Encoding.UTF8.GetBytes(header);
            m_memStream.Write(headerbytes, 0, headerbytes.Length);

            // The photo is copied in 1024-byte reads into memory, so the whole body exists before
            // any byte is sent.
            using (var file = IsolatedStorageFile.GetUserStoreForApplication()) {
                using (var fs = file.OpenFile(fn, FileMode.Open, FileAccess.Read)) {
                    byte[] buffer = new byte[1024];
                    int read = 0;
                    while ((read = fs.Read(buffer, 0, buffer.Length)) != 0) {
                        m_memStream.Write(buffer, 0, read);
                    }
                    // The closing boundary carries a trailing "--" to end the multipart body.
                    byte[] end = WebserviceBase.StringToAscii("\r\n--" + boundary + "--\r\n");
                    m_memStream.Write(end, 0, end.Length);
                    fs.Close();
                }
            }

            // ContentLength is taken from the finished buffer, which is why the body is built
            // completely before the request stream is requested.
            req.ContentLength = m_memStream.Length;

            req.BeginGetRequestStream(new AsyncCallback(UploadPhotoSendCB), req);
        }

        public void UploadPhotoSendCB(IAsyncResult result) {
            try {
                HttpWebRequest req = (HttpWebRequest)result.AsyncState;
                // A failed write still closes the request stream, as it leaves this block.
                using Stream stream = req.EndGetRequestStream(result);

                // Rewinds the buffer, which was left at its end after being built.
                m_memStream.Position = 0;

                // The first progress call passes true with the total and zero sent; later calls
                // pass false with a running total, e.g. for a 10000-byte body: 4096, 8192, 10000.
                _UploadProgress(true, m_memStream.Length, 0);

                byte[] buffer = new byte[4096];
                int read = 0;
                int totalBytes = 0;
                while ((read = m_memStream.Read(buffer, 0, buffer.Length)) != 0) {
                    totalBytes += read;
                    _UploadProgress(false, m_memStream.Length, totalBytes);

                    // Pauses about a millisecond per 4096-byte chunk before writing it.
                    System.Threading.Thread.Sleep(1);

                    stream.Write(buffer, 0, read);
                }

                // The response is requested only after every byte has been written and the request
                // stream closed.
                m_memStream.Close();
                stream.Close();

                m_memStream = null;
                req.BeginGetResponse(new AsyncCallback(UploadPhotoCB), req);

            } catch (Exception) {
                // On failure the buffered body is closed and the upload reported as failed.
                if (m_memStream != null) m_memStream.Close();
                _PhotoUploaded(false);
            }
        }

        public void UploadPhotoCB(IAsyncResult result) {
            HttpWebRequest req = (HttpWebRequest)result.AsyncState;
            try {
                HttpWebResponse response = (HttpWebResponse)req.EndGetResponse(result);

                using (var sr = new StreamReader(response.GetResponseStream())) {
                    // The reply body is read and discarded; success means only that no exception
                    // was raised.
                    sr.ReadToEnd();
                }

                _PhotoUploaded(true);
            } catch (Exception) {
                _PhotoUploaded(false);
            }
        }

    }
}
