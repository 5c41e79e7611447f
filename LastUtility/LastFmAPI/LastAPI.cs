using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using LastUtility.Static;

namespace LastUtility.LastFmAPI {
    /// <summary>
    /// Calls of the Last.fm web service 2.0.
    /// </summary>
    public static class LastAPI {
        public static String apiKey = "";
        public static String apiSecret = "";

        /// <summary>Address of the Last.fm service; the radio, scrobbling and the web service lie below it.</summary>
        public static String Address = "http://ws.audioscrobbler.com";

        public static String MD5(String s) {
            using (var md5 = System.Security.Cryptography.MD5.Create()) {
                return String.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(s)).Select(b => b.ToString("x2")));
            }
        }

        /// <summary>
        /// Calls a method of the web service and returns its "lfm" element. A signed call is posted
        /// with api_sig (MD5 of the sorted names and values, then the secret). A failed call throws
        /// with the service's error text.
        /// </summary>
        public static XmlElement Call(String method, IDictionary<String, String> args, Boolean signed) {
            var p = new SortedDictionary<String, String>(args, StringComparer.Ordinal) {
                ["method"] = method,
                ["api_key"] = apiKey
            };

            if (signed)
                p["api_sig"] = MD5(String.Concat(p.Select(a => a.Key + a.Value)) + apiSecret);

            var query = String.Join("&", p.Select(a => a.Key + "=" + Uri.EscapeDataString(a.Value)));
            var url = Address + "/2.0/";
            var doc = new XmlDocument();

            try {
                var request = Utilities.CreateRequest(signed ? url : url + "?" + query, true);
                if (signed) Utilities.Post(request, query);

                using (var response = request.GetResponse()) doc.Load(response.GetResponseStream());
            } catch (WebException ex) {
                if (ex.Response == null) throw;
                using (ex.Response) doc.Load(ex.Response.GetResponseStream());
            }

            var lfm = doc.DocumentElement;
            if (lfm.GetAttribute("status") != "ok")
                throw new Exception(lfm["error"] != null ? lfm["error"].InnerText : "Last.fm: " + method);

            return lfm;
        }

        /// <summary>The user's playlists as (id, title) pairs, or null when they can't be read.</summary>
        public static List<KeyValuePair<int, String>> GetPlaylists(String user) {
            try {
                var lfm = Call("user.getPlaylists", new Dictionary<String, String> {["user"] = user}, false);
                return lfm.SelectNodes("playlists/playlist").Cast<XmlElement>()
                          .Select(p => new KeyValuePair<int, String>(Convert.ToInt32(p["id"].InnerText), p["title"].InnerText)).ToList();
            } catch (Exception ex) {
                Log.DumpException("LastAPI.GetPlaylists", ex, user);
                return null;
            }
        }
    }
}
