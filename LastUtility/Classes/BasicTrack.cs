using System;
using LastUtility.Interfaces;

namespace LastUtility.Classes {
    /// <summary>
    /// A track's data. Path is the local file, or the web address while the track is not on disk.
    /// </summary>
    public class BasicTrack : ILastFMTrack {
        public String Title { get; protected set; }
        public String Artist { get; protected set; }
        public String Album { get; protected set; }
        public int Duration { get; protected set; }
        public String WebUri { get; protected set; }
        public String ImagePath { get; protected set; }
        public String Path { get; protected set; }
        public Boolean CanDownload { get; set; }

        public String DurationString {
            get { return Duration / 60000 + ":" + (Duration / 1000 % 60).ToString("00"); }
        }

        public Boolean IsLocal {
            get { return !Path.StartsWith("http://") && !Path.StartsWith("https://"); }
        }
    }
}
