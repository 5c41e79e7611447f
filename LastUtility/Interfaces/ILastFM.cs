/*
 * Declares a Last.fm session. Handshake opens it, TuneIn picks a station, GetPlaylist gathers
 * tracks while OnPlaylistProgress reports progress, and Scrobble reports a track as listened or
 * now playing, either directly or through its background variants.
 */
using System;
using LastUtility.LastFM;

namespace LastUtility.Interfaces {
    /// <summary>
    /// In LastFMBase, percent is the larger of tracks held against count and requests made against
    /// second, and count is the number of tracks held so far.
    /// </summary>
    public delegate void PlaylistProgressHandler(int percent, int count);

    /// <summary>
    /// A session with Last.fm, through the radio protocol or through the web service.
    /// </summary>
    public interface ILastFM {
        event PlaylistProgressHandler OnPlaylistProgress;
        String Session { get; }
        String Username { get; }
        Boolean IsSubscriber { get; }
        Boolean MayScrobble { get; }
        void Handshake(String username, String password);
        void TuneIn(String url);
        IPlaylist<ILastFMTrack> GetPlaylist(int count, int second);
        ScrobbleResponse Scrobble(ILastFMTrack track, ScrobbleAction action);
        void ScrobbleAsync(ILastFMTrack track);
        void NowPlayingAsync(ILastFMTrack track);
    }
}
