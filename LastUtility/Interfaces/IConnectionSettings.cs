using System.Net;

namespace LastUtility.Interfaces {
    /// <summary>
    /// Applies the program's connection settings (user agent, session cookie, proxy) to a request.
    /// </summary>
    public interface IConnectionSettings {
        void ApplySettings(HttpWebRequest request, bool proxyIfAvailable);
        void ApplySettings(WebClient client, bool proxyIfAvailable);
    }
}
