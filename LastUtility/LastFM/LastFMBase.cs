using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Xml;
using LastUtility.Classes;
using LastUtility.Interfaces;
using LastUtility.Static;

namespace LastUtility.LastFM {
    /// <summary>
    /// What the radio protocol and the web service share: the session, the playlist loop and
    /// scrobbling in the background.
    /// </summary>
    public abstract class LastFMBase : ILastFM {
        protected readonly String Version;
        protected readonly IConnectionSettings Connection;
        protected readonly ILastFMHelper Helper;

        public event PlaylistProgressHandler OnPlaylistProgress;

        public String Session { get; protected set; }
        public String Username { get; protected set; }
        public Boolean IsSubscriber { get; protected set; }

        public virtual Boolean MayScrobble {
            get { return Session != null; }
        }

        protected LastFMBase(String version, IConnectionSettings connection, ILastFMHelper helper) {
            Version = version;
            Connection = connection;
            Helper = helper;
        }

        public abstract void Handshake(String username, String password);
        public abstract void TuneIn(String url);
        public abstract ScrobbleResponse Scrobble(ILastFMTrack track, ScrobbleAction action);

        /// <summary>One playlist request to the service.</summary>
        protected abstract IEnumerable<ILastFMTrack> RequestPlaylist();

        /// <summary>
        /// Asks for playlists until count tracks are held or second requests (at least one) are
        /// made, with the helper's pause between two requests, and reports each step.
        /// </summary>
        public IPlaylist<ILastFMTrack> GetPlaylist(int count, int second) {
            var pl = new BasicPlaylist<ILastFMTrack>("Playlist");
            second = Math.Max(second, 1);

            for (var i = 0; i < second && pl.Length < count; i++) {
                if (i > 0) Thread.Sleep(Helper.GetTuneInPause());

                foreach (var track in RequestPlaylist()) {
                    if (pl.Length < count) pl.Add(track);
                }

                if (OnPlaylistProgress != null)
                    OnPlaylistProgress(Math.Max(pl.Length * 100 / Math.Max(count, 1), (i + 1) * 100 / second), pl.Length);
            }

            return pl;
        }

        public void ScrobbleAsync(ILastFMTrack track) {
            ThreadPool.QueueUserWorkItem(o => Scrobble(track, ScrobbleAction.LISTENED));
        }

        public void NowPlayingAsync(ILastFMTrack track) {
            ThreadPool.QueueUserWorkItem(o => Scrobble(track, ScrobbleAction.NOWPLAYING));
        }

        /// <summary>The tracks of an XSPF playlist, with or without its namespace.</summary>
        protected static IEnumerable<ILastFMTrack> ParseXSPF(XmlNode playlist) {
            Func<XmlNode, String, String> value = (n, name) => {
                var e = n.SelectSingleNode("*[local-name()='" + name + "']");
                return e == null ? "" : e.InnerText.Trim();
            };

            return playlist.SelectNodes(".//*[local-name()='track']").Cast<XmlNode>().Select(t => {
                int duration, number;
                Int32.TryParse(value(t, "duration"), out duration);
                Int32.TryParse(value(t, "trackNum"), out number);
                return (ILastFMTrack) new Track(value(t, "title"), value(t, "creator"), value(t, "album"), duration, value(t, "location"), value(t, "image")) {
                    TrackNumber = number
                };
            }).ToList();
        }

        /// <summary>Sends a request (posting the body when there is one) and returns the answer.</summary>
        protected String Fetch(String url, String body = null) {
            var request = (HttpWebRequest) WebRequest.Create(url);
            Connection.ApplySettings(request, true);

            if (body != null) Utilities.Post(request, body);

            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream())) {
                return reader.ReadToEnd();
            }
        }
    }
}
