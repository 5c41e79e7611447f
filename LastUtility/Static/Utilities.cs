using System;
using System.IO;
using System.Net;
using System.Text;
using LastUtility.Interfaces;

namespace LastUtility.Static {
    public static class Utilities {
        public static IConnectionSettings ConnectionSettings;

        /// <summary>
        /// Creates a request for the url with the program's connection settings.
        /// </summary>
        public static HttpWebRequest CreateRequest(String url, Boolean proxyIfAvailable) {
            var request = (HttpWebRequest) WebRequest.Create(url);
            if (ConnectionSettings != null)
                ConnectionSettings.ApplySettings(request, proxyIfAvailable);
            return request;
        }

        /// <summary>A web client with the program's connection settings.</summary>
        public static WebClient CreateWebClient(Boolean proxyIfAvailable) {
            var client = new WebClient();
            if (ConnectionSettings != null)
                ConnectionSettings.ApplySettings(client, proxyIfAvailable);
            return client;
        }

        /// <summary>Posts the form-encoded body with the request.</summary>
        public static void Post(HttpWebRequest request, String body) {
            var data = Encoding.UTF8.GetBytes(body);
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            using (var s = request.GetRequestStream()) s.Write(data, 0, data.Length);
        }

        /// <summary>
        /// Gets the url and returns the body of the answer, or "" when it fails.
        /// </summary>
        public static String ExecuteURI(String url, Boolean proxyIfAvailable) {
            try {
                using (var response = CreateRequest(url, proxyIfAvailable).GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream())) {
                    return reader.ReadToEnd();
                }
            } catch (Exception ex) {
                Log.DumpException("Utilities.ExecuteURI", ex, url);
                return "";
            }
        }

        /// <summary>
        /// 1536 gives "1.5 KB", 3 * 1024 * 1024 gives "3.0 MB".
        /// </summary>
        public static String CreateNiceFileSize(long size) {
            String[] units = {"B", "KB", "MB", "GB"};
            double s = size;
            var u = 0;

            while (s >= 1024 && u < units.Length - 1) {
                s /= 1024;
                u++;
            }

            return u == 0 ? size + " B" : s.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " " + units[u];
        }

        public static int UnixTimestamp() {
            return (int) (DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
        }
    }
}
