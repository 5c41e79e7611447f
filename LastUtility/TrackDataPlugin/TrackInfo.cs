using System;
using System.Collections.Generic;
using LastUtility.LastFmAPI;

namespace LastUtility.TrackDataPlugin {
    /// <summary>
    /// A track's data from the service's track info: album, track number and image.
    /// </summary>
    public class TrackInfo {
        public String Album = "";
        public int TrackNumber;
        public String Image = "";

        public static TrackInfo Get(String artist, String title) {
            var track = LastAPI.Call("track.getInfo", new Dictionary<String, String> {["artist"] = artist, ["track"] = title}, false)["track"];
            var info = new TrackInfo();
            var album = track["album"];

            if (album != null) {
                info.Album = album["title"] != null ? album["title"].InnerText : "";
                Int32.TryParse(album.GetAttribute("position"), out info.TrackNumber);
                var image = album.SelectSingleNode("image[@size='large']") ?? album["image"];
                if (image != null) info.Image = image.InnerText;
            }

            return info;
        }
    }
}
