/*
 * Uses the radio and submissions protocols over HTTP through the base class's Fetch. Handshake
 * must run first: it stores the radio session and base address, then tries the scrobbling
 * handshake separately. A failure of the scrobbling handshake is only logged and leaves
 * MayScrobble false. TuneIn and RequestPlaylist use radioUrl and Session, while Scrobble uses the
 * scrobble session and the two addresses from the second handshake.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using LastUtility.Interfaces;
using LastUtility.LastFmAPI;
using LastUtility.Static;

namespace LastUtility.LastFM {
    /// <summary>
    /// The radio protocol: a handshake with the user name and the MD5 of the password gives the
    /// session, the subscriber flag and the radio's base address; adjust.php tunes in to a
    /// lastfm:// station and xspf.php gives its playlists. Scrobbles, love and ban go through
    /// the submissions protocol 1.2.
    /// </summary>
    public class LastFMRadio : LastFMBase {
        private String radioUrl;
        private String scrobbleSession;
        private String nowPlayingUrl;
        private String submissionUrl;

        public LastFMRadio(String version, IConnectionSettings connection, ILastFMHelper helper) : base(version, connection, helper) {}

        public override Boolean MayScrobble {
            get { return scrobbleSession != null; }
        }

        /// <summary>The "name=value" lines of an answer.</summary>
        private Dictionary<String, String> FetchValues(String url) {
            // Lines without "=" are dropped, and each remaining line is split at its first "="
            // only. For a repeated name the first value wins, and "msg=a=b" gives msg -> "a=b".
            return Fetch(url).Split('\n').Where(l => l.Contains("="))
                             .Select(l => l.Split(new[] {'='}, 2))
                             .GroupBy(a => a[0].Trim()).ToDictionary(g => g.Key, g => g.First()[1].Trim());
        }

        private static String Value(Dictionary<String, String> values, String key, String otherwise) {
            String v;
            return values.TryGetValue(key, out v) ? v : otherwise;
        }

        public override void Handshake(String username, String password) {
            var passwordMD5 = LastAPI.MD5(password);
            var r = FetchValues(LastAPI.Address + "/radio/handshake.php?version=" + Version + "&platform=win32&username=" +
                                Uri.EscapeDataString(username) + "&passwordmd5=" + passwordMD5 + "&language=de");

            // A missing session counts the same as the literal answer FAILED. The thrown message
            // is the server's msg line when there is one.
            if (Value(r, "session", "FAILED") == "FAILED")
                throw new Exception(Value(r, "msg", "Handshake failed"));

            Session = r["session"];
            Username = username;
            IsSubscriber = Value(r, "subscriber", "0") == "1";
            radioUrl = "http://" + Value(r, "base_url", "") + Value(r, "base_path", "");

            try {
                var t = Utilities.UnixTimestamp();
                // The token is the MD5 of the password's MD5 followed by the Unix timestamp. The
                // same timestamp is also sent as t, so both must come from this one value.
                var hs = Fetch(LastAPI.Address + "/?hs=true&p=1.2.1&c=lsh&v=" + Version + "&u=" + Uri.EscapeDataString(username) +
                               "&t=" + t + "&a=" + LastAPI.MD5(passwordMD5 + t)).Split('\n');

                // The answer must start with OK and hold at least four lines: session, now-playing
                // address and submission address, in that order. Otherwise these fields keep their
                // previous values, which are null after a first failed attempt, and Scrobble then
                // returns FAILED.
                if (hs.Length >= 4 && hs[0].Trim() == "OK") {
                    scrobbleSession = hs[1].Trim();
                    nowPlayingUrl = hs[2].Trim();
                    submissionUrl = hs[3].Trim();
                }
            } catch (Exception ex) {
                Log.DumpException("LastFMRadio.Handshake", ex, "scrobbling");
            }
        }

        public override void TuneIn(String url) {
            // Throws with the server's error line, or a fixed message, unless the response line is
            // OK.
            var r = FetchValues(radioUrl + "/adjust.php?session=" + Session + "&url=" + Uri.EscapeDataString(url) + "&lang=de");

            if (Value(r, "response", "") != "OK")
                throw new Exception(Value(r, "error", "Tune in failed"));
        }

        protected override IEnumerable<ILastFMTrack> RequestPlaylist() {
            var doc = new XmlDocument();
            // The answer must be well-formed XML; otherwise LoadXml throws and the exception
            // passes up through GetPlaylist.
            doc.LoadXml(Fetch(radioUrl + "/xspf.php?sk=" + Session + "&discovery=0&desktop=" + Version));
            return ParseXSPF(doc);
        }

        public override ScrobbleResponse Scrobble(ILastFMTrack track, ScrobbleAction action) {
            if (scrobbleSession == null)
                return ScrobbleResponse.FAILED;

            Func<String, String> e = Uri.EscapeDataString;
            // Duration is sent in whole seconds, so 215900 ms becomes 215.
            var secs = track.Duration / 1000;
            String answer;

            try {
                if (action == ScrobbleAction.NOWPLAYING) {
                    answer = Fetch(nowPlayingUrl, "s=" + scrobbleSession + "&a=" + e(track.Artist) + "&t=" + e(track.Title) + "&b=" + e(track.Album) + "&l=" + secs + "&n=&m=");
                } else {
                    // Love and ban go as a submission rated L or B, and a plain listen has an
                    // empty rating. Each submission uses slot [0] with the current time as its
                    // start time.
                    var rating = action == ScrobbleAction.LOVED ? "L" : action == ScrobbleAction.BANNED ? "B" : "";
                    answer = Fetch(submissionUrl, "s=" + scrobbleSession + "&a[0]=" + e(track.Artist) + "&t[0]=" + e(track.Title) + "&i[0]=" + Utilities.UnixTimestamp() +
                                                  "&o[0]=L&r[0]=" + rating + "&l[0]=" + secs + "&b[0]=" + e(track.Album) + "&n[0]=&m[0]=");
                }
            } catch (Exception ex) {
                Log.DumpException("LastFMRadio.Scrobble", ex, action.ToString());
                return ScrobbleResponse.FAILED;
            }

            // Only an answer of exactly OK, ignoring surrounding whitespace, counts as success.
            // Any other text gives FAILED.
            return answer.Trim() == "OK" ? ScrobbleResponse.SUCCESS : ScrobbleResponse.FAILED;
        }
    }
}
