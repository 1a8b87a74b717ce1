// Stand-in for the phone's runtime: System.Net.HttpUtility, and the phone's web stack pointed at the
// web stand-in. With CAMERAFX_WEB set to the stand-in's loopback address (http://127.0.0.1:PORT),
// every http and https request of the app goes there, its original host kept as the first path
// segment; without it, requests go where they name.
using System;
using System.Net;

namespace System.Net
{
    public static class HttpUtility
    {
        public static string UrlEncode(string url) => System.Web.HttpUtility.UrlEncode(url);
        public static string UrlDecode(string url) => System.Web.HttpUtility.UrlDecode(url);
    }

    internal sealed class WebRouting : IWebRequestCreate
    {
        static bool registered;

        internal static void Register()
        {
            if (registered || Environment.GetEnvironmentVariable("CAMERAFX_WEB") == null) return;
            registered = true;
            WebRequest.RegisterPrefix("http://", new WebRouting());
            WebRequest.RegisterPrefix("https://", new WebRouting());
        }

        public WebRequest Create(Uri uri)
        {
            string web = Environment.GetEnvironmentVariable("CAMERAFX_WEB");
            return WebRequest.CreateHttp(web == null ? uri : new Uri(web.TrimEnd('/') + "/" + uri.Authority + uri.PathAndQuery));
        }
    }
}
