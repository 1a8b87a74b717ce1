using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace CameraFX
{
    /// <summary>
    /// Signs one request with OAuth 1.0a (RFC 5849) HMAC-SHA1: collect the url and the signed
    /// parameters, make the signature, then put getHeader() into the Authorization header.
    /// </summary>
    public class OAuthHelper
    {
        public string method = "GET";

        /// <summary>
        /// Written after "OAuth " ahead of the parameters, e.g. realm="http://api.twitter.com/", 
        /// </summary>
        public string prefix = "";

        private string m_mainUrl;
        private List<KeyValuePair<string, string>> m_elements = new List<KeyValuePair<string, string>>();

        public void setMainUrl(string url)
        {
            m_mainUrl = url;
        }

        /// <summary>
        /// The value may be given raw or already URL-encoded; either way it is signed encoded once.
        /// </summary>
        public void addElement(string name, string value)
        {
            m_elements.Add(new KeyValuePair<string, string>(name, value));
        }

        // the nonce
        public void addSid(string name)
        {
            addElement(name, WebserviceBase.getSid());
        }

        // seconds since 1970-01-01 UTC
        public void addTimestamp(string name)
        {
            addElement(name, DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString());
        }

        /// <summary>
        /// Signs method, url and the sorted parameters with the key "consumerSecret&amp;tokenSecret"
        /// and adds the result as oauth_signature.
        /// </summary>
        public void makeSignature(string key)
        {
            string parameters = string.Join("&", m_elements
                .Select(e => new KeyValuePair<string, string>(Encode(e.Key), Encode(e.Value)))
                .OrderBy(p => p.Key, StringComparer.Ordinal).ThenBy(p => p.Value, StringComparer.Ordinal)
                .Select(p => p.Key + "=" + p.Value));
            string baseString = method.ToUpperInvariant() + "&" + Uri.EscapeDataString(m_mainUrl) + "&" + Uri.EscapeDataString(parameters);

            using (var hmac = new HMACSHA1(Encoding.UTF8.GetBytes(key)))
            {
                addElement("oauth_signature", Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(baseString))));
            }
        }

        /// <summary>
        /// The Authorization value: "OAuth ", the prefix, then each oauth_ parameter as name="value".
        /// </summary>
        public string getHeader()
        {
            return "OAuth " + prefix + string.Join(", ", m_elements
                .Where(e => e.Key.StartsWith("oauth_"))
                .Select(e => e.Key + "=\"" + Encode(e.Value) + "\""));
        }

        /// <summary>
        /// URL-encoding with upper-case hex and spaces as '+', e.g. "a b/c" gives "a+b%2Fc".
        /// </summary>
        public static string EncodeToUpper(string value)
        {
            return Regex.Replace(HttpUtility.UrlEncode(value), "%[0-9a-f]{2}", m => m.Value.ToUpperInvariant());
        }

        // RFC 3986 encoding of a value that may already be percent-encoded
        private static string Encode(string value)
        {
            return Uri.EscapeDataString(Uri.UnescapeDataString(value));
        }
    }
}
