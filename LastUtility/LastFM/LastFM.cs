/*
 * Talks to the service's web API through LastAPI.Call. Handshake must run first, because every
 * session-bound call carries its key as "sk". TuneIn records a station and, in radio mode, also
 * tunes to it. RequestPlaylist fetches tracks either from the radio or once through
 * playlist.fetch, and the base class's GetPlaylist calls it repeatedly.
 */
using System;
using System.Collections.Generic;
using LastUtility.Interfaces;
using LastUtility.LastFmAPI;
using LastUtility.Static;

namespace LastUtility.LastFM {
    /// <summary>
    /// The web service 2.0: a mobile session, radio.tune and radio.getPlaylist, track.love,
    /// track.ban, track.scrobble and track.updateNowPlaying, all signed with the API secret.
    /// </summary>
    public class LastFM : LastFMBase {
        /// <summary>Fetches the tuned-in playlist itself (playlist.fetch) instead of the radio's playlist.</summary>
        public Boolean UseAPIForPlaylistRequest = false;

        private String station;

        public LastFM(String version, IConnectionSettings connection, ILastFMHelper helper, String apiKey) : base(version, connection, helper) {
            // The key is stored in a static field of LastAPI, so all instances share the key
            // passed last.
            LastAPI.apiKey = apiKey;
        }

        private Dictionary<String, String> SessionArgs(Dictionary<String, String> args) {
            args["sk"] = Session;
            return args;
        }

        public override void Handshake(String username, String password) {
            // The token is the MD5 of the lowercased user name followed by the MD5 of the
            // password. For user "Ann", "ann" is joined to the password's hash before hashing.
            var session = LastAPI.Call("auth.getMobileSession", new Dictionary<String, String> {
                ["username"] = username,
                ["authToken"] = LastAPI.MD5(username.ToLower() + LastAPI.MD5(password))
            }, true)["session"];

            Session = session["key"].InnerText;
            Username = session["name"].InnerText;
            IsSubscriber = session["subscriber"] != null && session["subscriber"].InnerText == "1";
        }

        public override void TuneIn(String url) {
            station = url;

            // In API mode the station is only kept here, and RequestPlaylist fetches it in a
            // single request.
            if (!UseAPIForPlaylistRequest)
                LastAPI.Call("radio.tune", SessionArgs(new Dictionary<String, String> {["station"] = url}), true);
        }

        protected override IEnumerable<ILastFMTrack> RequestPlaylist() {
            if (!UseAPIForPlaylistRequest)
                return ParseXSPF(LastAPI.Call("radio.getPlaylist", SessionArgs(new Dictionary<String, String>()), true));

            // The whole playlist comes with the first request.
            if (station == null)
                return new ILastFMTrack[0];

            // Clearing station makes later requests return no tracks, so further rounds of
            // GetPlaylist add nothing until TuneIn runs again.
            var url = station;
            station = null;
            return ParseXSPF(LastAPI.Call("playlist.fetch", new Dictionary<String, String> {["playlistURL"] = url}, false));
        }

        public override ScrobbleResponse Scrobble(ILastFMTrack track, ScrobbleAction action) {
            var args = SessionArgs(new Dictionary<String, String> {["artist"] = track.Artist, ["track"] = track.Title});
            String method;

            if (action == ScrobbleAction.LOVED) {
                method = "track.love";
            } else if (action == ScrobbleAction.BANNED) {
                method = "track.ban";
            } else {
                method = action == ScrobbleAction.NOWPLAYING ? "track.updateNowPlaying" : "track.scrobble";
                // Love and ban send only artist and title. The other actions add album and
                // duration in whole seconds (215900 ms gives "215"), and only LISTENED adds a
                // timestamp.
                args["album"] = track.Album;
                args["duration"] = (track.Duration / 1000).ToString();
                if (action == ScrobbleAction.LISTENED) args["timestamp"] = Utilities.UnixTimestamp().ToString();
            }

            try {
                LastAPI.Call(method, args, true);
                return ScrobbleResponse.SUCCESS;
            } catch (Exception ex) {
                Log.DumpException("LastFM.Scrobble", ex, method);
                return ScrobbleResponse.FAILED;
            }
        }
    }
}
