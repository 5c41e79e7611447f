using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using LastUtility.Interfaces;
using LastUtility.Static;
using LastUtility.TrackDataPlugin;

namespace LastUtility.Classes {
    /// <summary>
    /// A track of a playlist, which downloads itself, or a local MP3 file.
    /// </summary>
    public class Track : BasicTrack, IDownloadableTrack {
        /// <summary>With this set, a download that receives nothing for DownloadTimeout ms fails.</summary>
        public static Boolean CheckForDownloadTimeout = false;
        public static int DownloadTimeout = 30000;

        public event DownloadProgressHandler OnDownloadProgress;
        public event DownloadFinishedHandler OnDownloadFinished;

        /// <summary>Turns the track's location into the address to download.</summary>
        public Func<String, String> URIResolver;

        public int TrackNumber;
        public Boolean TrackNumberInFilename;
        public Boolean ArtistInFilename = true;
        public Boolean AlbumInFilename;
        /// <summary>0: the file lies in the music folder, 1: in a folder of the artist, 2: below that in one of the album.</summary>
        public int DirectoryDepthLevel;

        public Image Cover { get; private set; }

        private WebClient client;
        private Timer watchdog;
        private DateTime lastReceived;
        private Boolean timedOut;
        /// <summary>The image's bytes, once loaded for the tags or the cover file.</summary>
        private byte[] imageData;

        public Boolean IsBusy {
            get { return client != null; }
        }

        public Track(String title, String artist, String album, int duration, String uri, String imagePath) {
            Title = title;
            Artist = artist;
            Album = album;
            Duration = duration;
            Path = WebUri = uri;
            ImagePath = imagePath;
            CanDownload = true;
        }

        /// <summary>A local MP3 file, with title, artist, album, duration and cover from its tags.</summary>
        public Track(String path) {
            Path = path;
            WebUri = ImagePath = "";

            using (var file = TagLib.File.Create(path)) {
                var tag = file.Tag;
                Title = String.IsNullOrEmpty(tag.Title) ? System.IO.Path.GetFileNameWithoutExtension(path) : tag.Title;
                Artist = tag.FirstPerformer ?? "";
                Album = tag.Album ?? "";
                TrackNumber = (int) tag.Track;
                Duration = (int) file.Properties.Duration.TotalMilliseconds;

                if (tag.Pictures.Length > 0) {
                    try {
                        Cover = Image.FromStream(new MemoryStream(tag.Pictures[0].Data.Data));
                    } catch {}
                }
            }
        }

        private static String Clean(String name) {
            name = System.IO.Path.GetInvalidFileNameChars().Aggregate(name.Trim(), (n, c) => n.Replace(c, '_'));
            return name == "" ? "Unknown" : name;
        }

        /// <summary>
        /// The file the track is saved to below dir, after the folder and file name settings, e.g.
        /// "dir/Artist/Album/01 - Artist - Title.mp3".
        /// </summary>
        public String GetFilename(String dir) {
            var folder = dir;
            if (DirectoryDepthLevel >= 1) folder += Clean(Artist) + "/";
            if (DirectoryDepthLevel >= 2) folder += Clean(Album) + "/";

            var name = Clean(Title);
            if (AlbumInFilename) name = Clean(Album) + " - " + name;
            if (ArtistInFilename) name = Clean(Artist) + " - " + name;
            if (TrackNumberInFilename && TrackNumber > 0) name = TrackNumber.ToString("00") + " - " + name;

            return folder + name + ".mp3";
        }

        public Boolean Exists(String dir) {
            return File.Exists(GetFilename(dir));
        }

        /// <summary>
        /// Downloads the track below dir in the background. Progress and the end are reported
        /// on the thread that called this.
        /// </summary>
        public void Download(String dir) {
            if (IsBusy) return;

            var target = GetFilename(dir);
            var part = target + ".part";
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(target));

            client = Utilities.CreateWebClient(true);

            timedOut = false;
            lastReceived = DateTime.Now;

            client.DownloadProgressChanged += (s, e) => {
                lastReceived = DateTime.Now;
                if (OnDownloadProgress != null && e.TotalBytesToReceive > 0)
                    OnDownloadProgress((int) (e.BytesReceived * 100 / e.TotalBytesToReceive));
            };
            client.DownloadFileCompleted += (s, e) => Finished(e, target, part);

            if (CheckForDownloadTimeout) {
                watchdog = new Timer(o => {
                    if ((DateTime.Now - lastReceived).TotalMilliseconds > DownloadTimeout && client != null) {
                        timedOut = true;
                        client.CancelAsync();
                    }
                }, null, 1000, 1000);
            }

            try {
                client.DownloadFileAsync(new Uri(URIResolver != null ? URIResolver(WebUri) : WebUri), part);
            } catch (Exception ex) {
                Finished(new AsyncCompletedEventArgs(ex, false, null), target, part);
            }
        }

        private void Finished(AsyncCompletedEventArgs e, String target, String part) {
            if (watchdog != null) watchdog.Dispose();
            watchdog = null;
            client.Dispose();
            client = null;

            var error = e.Error;
            var canceled = e.Cancelled && !timedOut;

            if (timedOut) {
                error = new TimeoutException("Timeout: " + DownloadTimeout / 1000 + " s");
            } else {
                // A location that the service no longer serves asks for tuning in again.
                var response = error is WebException ? ((WebException) error).Response as HttpWebResponse : null;
                if (response != null && (response.StatusCode == HttpStatusCode.NotFound || response.StatusCode == HttpStatusCode.Forbidden || response.StatusCode == HttpStatusCode.Gone))
                    error = new Exception("retune");
            }

            var success = error == null && !canceled;

            try {
                if (success) {
                    if (File.Exists(target)) File.Delete(target);
                    File.Move(part, target);
                    Path = target;
                } else File.Delete(part);
            } catch (Exception ex) {
                success = false;
                error = ex;
            }

            if (OnDownloadFinished != null)
                OnDownloadFinished(success, canceled, error, this);
        }

        /// <summary>Cancels the download; the partial file is removed.</summary>
        public void StopDownload() {
            if (client != null) client.CancelAsync();
        }

        /// <summary>Album, track number and image from the service's track info.</summary>
        public void LastFMGetInfos() {
            try {
                var info = TrackInfo.Get(Artist, Title);
                if (info.Album != "") Album = info.Album;
                if (info.TrackNumber > 0) TrackNumber = info.TrackNumber;
                if (info.Image != "") {
                    ImagePath = info.Image;
                    imageData = null;
                }
            } catch (Exception ex) {
                Log.DumpException("Track.LastFMGetInfos", ex, Artist + " - " + Title);
            }
        }

        /// <summary>Writes title, artist, album, track number and the cover into the file's tags.</summary>
        public void SaveID3() {
            try {
                using (var file = TagLib.File.Create(Path)) {
                    var tag = file.Tag;
                    tag.Title = Title;
                    tag.Performers = new[] {Artist};
                    tag.Album = Album;
                    tag.Track = (uint) Math.Max(TrackNumber, 0);

                    if (ImagePath.StartsWith("http"))
                        tag.Pictures = new TagLib.IPicture[] {new TagLib.Picture(new TagLib.ByteVector(ImageData()))};

                    file.Save();
                }
            } catch (Exception ex) {
                Log.DumpException("Track.SaveID3", ex, Path);
            }
        }

        /// <summary>The bytes of the image at ImagePath, loaded once.</summary>
        private byte[] ImageData() {
            if (imageData == null) {
                using (var web = Utilities.CreateWebClient(true)) imageData = web.DownloadData(ImagePath);
            }
            return imageData;
        }

        /// <summary>Runs mp3gain with the parameters on the file.</summary>
        public void Normalize(String parameters) {
            try {
                using (var p = Process.Start(new ProcessStartInfo("mp3gain", parameters + " \"" + Path + "\"") {UseShellExecute = false, CreateNoWindow = true})) {
                    p.WaitForExit();
                }
            } catch (Exception ex) {
                Log.DumpException("Track.Normalize", ex, parameters);
            }
        }

        /// <summary>
        /// Loads the image into dir's "CoverTemp/" and copies it into the track's folder under
        /// filename, unless a cover is there already. Returns null, or what went wrong.
        /// </summary>
        public String DownloadCover(String dir, String filename) {
            if (!ImagePath.StartsWith("http"))
                return null;

            try {
                var temp = dir + "CoverTemp/";
                Directory.CreateDirectory(temp);
                var file = temp + Guid.NewGuid().ToString("N");

                File.WriteAllBytes(file, ImageData());

                var target = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Path), filename);
                if (!File.Exists(target)) File.Copy(file, target);
                return null;
            } catch (Exception ex) {
                Log.DumpException("Track.DownloadCover", ex, ImagePath);
                return "[cover] " + ex.Message;
            }
        }

        public void AddToM3U(String dir) {
            AddToM3U(dir, "LastSharp.m3u", true);
        }

        /// <summary>
        /// Appends the track to the playlist dir + name, with its path relative to dir or as it is.
        /// </summary>
        public void AddToM3U(String dir, String name, Boolean relative) {
            try {
                var m3u = dir + name;
                var path = relative && Path.StartsWith(dir) ? Path.Substring(dir.Length) : Path;
                var entry = "#EXTINF:" + Duration / 1000 + "," + Artist + " - " + Title + Environment.NewLine + path + Environment.NewLine;

                File.AppendAllText(m3u, (File.Exists(m3u) ? "" : "#EXTM3U" + Environment.NewLine) + entry);
            } catch (Exception ex) {
                Log.DumpException("Track.AddToM3U", ex, dir + name);
            }
        }
    }
}
