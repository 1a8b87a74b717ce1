using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace CameraFX
{
    public abstract class WebserviceBase
    {
        //the delegate event handlers (callback functions)
        public delegate void BoolEventHandler(bool result);
        public delegate void StringEventHandler(string str);
        public delegate void UploadProgressEventHandler(bool started, long total, long progress);

        //delegates that are used to register event handlers for the funciton result events
        public event BoolEventHandler TockenChecked;
        public event StringEventHandler OpenWebsite;
        public event BoolEventHandler AlbumListLoaded;
        public event StringEventHandler AlbumAdded;
        public event BoolEventHandler PhotoUploaded;
        public event UploadProgressEventHandler UploadProgress;

        //a protected method to send out the result event; an event nobody listens to is skipped
        protected void _TockenChecked(bool res) { TockenChecked?.Invoke(res); }
        protected void _AlbumListLoaded(bool res) { AlbumListLoaded?.Invoke(res); }
        protected void _PhotoUploaded(bool res) { PhotoUploaded?.Invoke(res); }
        protected void _OpenWebsite(string res) { OpenWebsite?.Invoke(res); }
        protected void _AlbumAdded(string res) { AlbumAdded?.Invoke(res); }
        protected void _UploadProgress(bool started, long total, long progress) { UploadProgress?.Invoke(started, total, progress); }

        //the boundary string must be the same for all varibles and the file upload
        protected string boundary = "----------------------------" + DateTime.Now.Ticks.ToString("x");

        //service functionws that have to be implemented by the derived classes
        public abstract void checkToken();
        public abstract void loadTokenFromServer();

        public abstract void LoadAlbumList();
        public abstract void AddAlbum(string name);

        public abstract void UploadPhoto(string fn, string albumId, string msg);

        public List<StringTupple> m_albumList { get; set; }

        //writes a body built in memory to the request stream in 4096-byte steps, reporting the progress
        protected void writeWithProgress(MemoryStream body, Stream stream)
        {
            body.Position = 0;
            _UploadProgress(true, body.Length, 0);

            byte[] buffer = new byte[4096];
            int read = 0;
            int totalBytes = 0;
            try
            {
                while ((read = body.Read(buffer, 0, buffer.Length)) != 0)
                {
                    totalBytes += read;
                    _UploadProgress(false, body.Length, totalBytes);
                    stream.Write(buffer, 0, read);
                }
            }
            finally
            {
                // A failed write still closes the body and the request stream.
                body.Close();
                stream.Close();
            }
        }

        //generates an MD5 sum of random bytes. this is used to generate some kind of sessions ID that must not be the same for each user
        public static string getSid()
        {
            var random = new RNGCryptoServiceProvider();
            byte[] data = new byte[100];
            random.GetBytes(data);
            random.Dispose();

            // BitConverter writes each hash byte as two uppercase hex digits separated by dashes.
            // Removing the dashes leaves one continuous hex string.
            string sid = BitConverter.ToString(MD5Core.GetHash(data)).Replace("-", string.Empty);

            return sid;
        }

        public static String ByteToString(byte[] buffer)
        {
            StringBuilder encoded = new StringBuilder();
            foreach (byte b in buffer)
            {
                // No zero padding: {0x0A, 0xFF} gives "%a%ff", so the output length varies with
                // the byte values.
                encoded.AppendFormat("%{0:x}", b);
            }
            return encoded.ToString();
        }

        //for converting a string into an array of 8 bit ASCII code bytes
        public static byte[] StringToAscii(string s)
        {
            byte[] retval = new byte[s.Length];
            for (int ix = 0; ix < s.Length; ++ix)
            {
                char ch = s[ix];
                // One byte per char, so the result length equals s.Length. Anything above 0x7F,
                // including each half of a surrogate pair, becomes '?'. A null s throws.
                if (ch <= 0x7f) retval[ix] = (byte)ch;
                else retval[ix] = (byte)'?';
            }
            return retval;
        }
    }

    //a small class to list id/name tuples
    public class StringTupple
    {
        /// <summary>
        /// The arguments are name first, then id.
        /// </summary>
        public StringTupple(string name, string id)
        {
            this.name = name;
            this.id = id;
        }
        public string name { get; set; }
        public string id { get; set; }
    }
}
