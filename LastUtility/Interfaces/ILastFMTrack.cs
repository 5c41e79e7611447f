/*
 * Describes a track for playlists, downloads and scrobbling. CanDownload is the only member that
 * can be set; all the others are read-only.
 */
using System;

namespace LastUtility.Interfaces {
    public interface ILastFMTrack {
        String Title { get; }
        String Artist { get; }
        String Album { get; }
        /// <summary>Duration in milliseconds.</summary>
        int Duration { get; }
        /// <summary>Duration as "m:ss".</summary>
        String DurationString { get; }
        String WebUri { get; }
        String ImagePath { get; }
        Boolean IsLocal { get; }
        String Path { get; }
        Boolean CanDownload { get; set; }
    }
}
