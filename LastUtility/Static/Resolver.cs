using System;
using System.Net;

namespace LastUtility.Static {
    public static class Resolver {
        /// <summary>
        /// Returns the address that the MP3 link redirects to, or the link itself when it does
        /// not redirect.
        /// </summary>
        public static String ResolveURI(String uri, String userAgent, String cookie) {
            try {
                var request = Utilities.CreateRequest(uri, true);
                request.UserAgent = userAgent;
                request.Headers[HttpRequestHeader.Cookie] = cookie;
                request.AllowAutoRedirect = false;
                request.Method = "HEAD";

                using (var response = (HttpWebResponse) request.GetResponse()) {
                    var location = response.Headers[HttpResponseHeader.Location];
                    return String.IsNullOrEmpty(location) ? uri : new Uri(new Uri(uri), location).ToString();
                }
            } catch (Exception ex) {
                Log.DumpException("Resolver.ResolveURI", ex, uri);
                return uri;
            }
        }
    }
}
