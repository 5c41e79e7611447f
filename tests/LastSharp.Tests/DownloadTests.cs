/*
 * Checks that a track download ends properly when it is stopped or when the data stops coming, and
 * drives the main window's download jobs end to end. The first class uses a local TCP server that
 * sends part of a body and then goes silent. Its Download helper waits for the first progress
 * event, runs an action while the transfer is still open, and then waits for OnDownloadFinished.
 * The job tests use ServiceTests helpers and fake shell programs. Each fake records its arguments
 * in a ".args" file, so the tests can check how normalising, playing and folder opening call
 * external programs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using LastSharp.Classes.Static;
using LastSharp.Forms;
using LastUtility.Classes;
using LastUtility.Interfaces;
using Xunit;

namespace LastSharp.Tests {
    public class DownloadTests {
        /// <summary>A server that answers the first bytes of a long file and then sends nothing.</summary>
        private static String StallingServer() {
            // Port 0 lets the system choose a free port. It is read back from LocalEndpoint only
            // after Start, because before that the port is still 0.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // A background thread, so that a connection still sleeping does not keep the test
            // process alive.
            new Thread(() => {
                var client = listener.AcceptTcpClient();
                // The header announces 100000 bytes but only 2000 follow. The client therefore
                // gets some progress and then waits for data that never comes.
                var head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 100000\r\n\r\n" + new String('x', 2000));
                client.GetStream().Write(head, 0, head.Length);
                // Keeps the socket open and silent for 15 s. The 1500 ms timeout test must end
                // before this, and the 20 s wait in Download outlasts it.
                Thread.Sleep(15000);
                client.Close();
                listener.Stop();
            }) {IsBackground = true}.Start();
            return "http://127.0.0.1:" + ((IPEndPoint) listener.LocalEndpoint).Port + "/a.mp3";
        }

        /// <summary>
        /// The finished handler's three values land in the tuple. A stop gives Item1 false and
        /// Item2 true, and a timeout gives Item3 as a TimeoutException.
        /// </summary>
        private static Tuple<Boolean, Boolean, Exception> Download(Track track, String dir, Action<Track> whileLoading) {
            Tuple<Boolean, Boolean, Exception> result = null;
            // Waiting for the first progress event makes sure whileLoading acts on a transfer that
            // has already started, not on one still connecting.
            var progress = new ManualResetEvent(false);
            track.OnDownloadProgress += p => progress.Set();
            // The handler may run on another thread, so result is polled with UI.WaitFor rather
            // than read at once.
            track.OnDownloadFinished += (s, c, e, t) => result = Tuple.Create(s, c, e);
            track.Download(dir);
            Assert.True(progress.WaitOne(10000));
            whileLoading(track);
            UI.WaitFor(() => result != null, 20000);
            // Once the finished event has fired, the track must no longer report itself as busy.
            Assert.False(track.IsBusy);
            return result;
        }

        [Fact]
        public void StopEndsTheDownloadAsCanceledAndRemovesThePartialFile() {
            // A fresh folder for each run. Directory.GetFiles throws on a missing folder, so the
            // final assertion also needs Download to have created it.
            var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) + "/";
            var track = new Track("Waterloo", "Abba", "Gold", 1000, StallingServer(), "");
            var result = Download(track, dir, t => t.StopDownload());

            Assert.False(result.Item1);
            Assert.True(result.Item2);
            Assert.Empty(Directory.GetFiles(dir));
        }

        [Fact]
        public void DownloadThatReceivesNothingEndsInATimeout() {
            var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) + "/";
            // These are static settings shared by every test. The 1500 ms limit fires well before
            // the server's 15 s silence ends.
            Track.CheckForDownloadTimeout = true;
            Track.DownloadTimeout = 1500;
            var result = Download(new Track("SOS", "Abba", "Gold", 1000, StallingServer(), ""), dir, t => {});
            // Puts the shared timeout back to 30000 ms for the tests that run later.
            Track.DownloadTimeout = 30000;

            Assert.False(result.Item1);
            Assert.False(result.Item2);
            Assert.IsType<TimeoutException>(result.Item3);
            Assert.Empty(Directory.GetFiles(dir));
        }
    }
}

namespace LastSharp.Tests {
    /// <summary>
    /// Open takes setting name and value pairs, and rows are addressed by index in the current
    /// playlist.
    /// </summary>
    public class DownloadJobTests : ServiceTests {
        /// <summary>
        /// A program that adds its arguments to the file beside it named like it with ".args",
        /// in a folder that goes first in PATH.
        /// </summary>
        private static String Fake(String name) {
            var dir = UI.Dir + "bin/";
            Directory.CreateDirectory(dir);
            // Clears the arguments of earlier runs, so Args only shows the calls made by this
            // test.
            File.Delete(dir + name + ".args");
            // The script appends one line per call. Two identical calls therefore read as the
            // expected line twice.
            File.WriteAllText(dir + name, "#!/bin/sh\necho \"$@\" >> \"" + dir + name + ".args\"\n");
            // The file must be executable before the window looks it up, so the test waits for
            // chmod to finish.
            Process.Start("chmod", "+x " + dir + name).WaitForExit();
            var path = Environment.GetEnvironmentVariable("PATH");
            // Prepends the folder only once, so repeated fakes do not grow PATH, and the fake wins
            // over any real program of the same name.
            if (!path.StartsWith(dir)) Environment.SetEnvironmentVariable("PATH", dir + ":" + path);
            return dir + name;
        }

        private static String Args(String program) {
            // Gives an empty string when the program was never run.
            return File.Exists(program + ".args") ? File.ReadAllText(program + ".args") : "";
        }

        [Fact]
        public void DoubleClickAndDetailsItemShowTitleArtistAlbumAndImage() {
            BeforeStart = () => GlobalSettings.Mono = false;
            Open();
            TuneIn(0, "rock");

            Details(0);
            Assert.Equal("Dawn (0:02)", Text("lblTrackTitle"));
            Assert.Equal("Alpha / Album: First", Text("lblTrackArtist"));
            Assert.Equal(Server.Address + "/image/1", UI.On(Form, () => Get<PictureBox>("pbTrackImage").ImageLocation));
            ClickOnRow(1, "tsiShowDetails");
            UI.WaitFor(() => Text("lblTrackTitle") == "Dusk (0:02)");
            UI.Close(Form);
        }

        [Fact]
        public void DownloadShowsProgressThenTagsNormalisesSavesCoverListsAndRemembers() {
            var mp3gain = Fake("mp3gain");
            Open("TrackNumberInFilename", "True", "NormalizeFiles", "True", "NormalizeParameters", "-r", "CreateM3UPlaylists", "True");
            TuneIn(0, "rock");
            var shown = new List<String>();
            ((Track) Get<IPlaylist<ILastFMTrack>>("CurrentPlaylist").Get(0)).OnDownloadProgress +=
                p => shown.Add(UI.On(Form, () => Get<ProgressBar>("pbDownload").Value + " " + Text("lblPercent") + " " + Get<NotifyIcon>("niLastSharp").Text));

            Download(0);
            // TrackNumberInFilename adds the "01 - " prefix, and the files go into a folder named
            // after the artist.
            var file = UI.Dir + "music/Alpha/01 - Alpha - Dawn.mp3";
            Assert.Contains("100 100 % Downloading: Alpha - Dawn", shown);
            // The entry is a bracketed prefix, then "Artist - Title", then a size of 9.x KB.
            Assert.Matches(@"^\[[^\]]+\] Alpha - Dawn \(9\.\d KB\)$", UI.On(Form, () => Get<ListBox>("lbLastLoaded").Items[0].ToString()));
            Assert.Contains("Alpha/01 - Alpha - Dawn.mp3", File.ReadAllText(UI.Dir + "music/LastSharp.m3u"));
            UI.WaitFor(() => File.Exists(UI.Dir + "music/Alpha/cover.jpg"));
            // mp3gain gets NormalizeParameters followed by the file path, in a single call.
            Assert.Equal("-r " + file + "\n", Args(mp3gain));
            using (var tags = TagLib.File.Create(file)) {
                Assert.Equal("First", tags.Tag.Album);
                Assert.Equal(1u, tags.Tag.Track);
                Assert.Single(tags.Tag.Pictures);
            }
            UI.Close(Form);
            // The library of remembered downloads holds lower-case "artist - title" lines once the
            // window has closed.
            Assert.Contains("alpha - dawn", File.ReadAllLines(UI.Dir + ".lib/library"));
        }

        [Fact]
        public void PresentFileIsToldAndARememberedOneIsLoadedAgainOnYes() {
            Open("RememberDownloads", "False");
            TuneIn(0, "rock");
            Download(0);
            // Row 0 was loaded while remembering was off, and row 1 while it was on. The second
            // file is then deleted so that only its memory is left.
            GlobalSettings.RememberDownloads = true;
            Download(1);
            File.Delete(UI.Dir + "music/Alpha/Alpha - Dusk.mp3");
            TuneIn(1, "Alpha");
            // Answers the coming "download again?" question with Yes.
            UI.Answer = DialogResult.Yes;

            Details(0);
            UI.Click(Form, Form, "btDownload");
            UI.WaitFor(() => UI.Shown("Die Datei befindet sich bereits auf Ihrem Rechner."));
            Details(1);
            UI.Click(Form, Form, "btDownload");
            UI.WaitFor(() => File.Exists(UI.Dir + "music/Alpha/Alpha - Dusk.mp3"));
            Assert.True(UI.Shown("Noch einmal herunterladen?"));
            // The static Downloading flag has to clear before the window closes.
            UI.WaitFor(() => !LastSharpForm.Downloading);
            UI.Close(Form);
        }

        [Fact]
        public void DownloadItemStartsAndAutoContinueLoadsTheCheckedRowsAndReloadsTheStationAtTheirEnd() {
            Open("ContinueDownloading", "True", "ReloadPlaylist", "True", "PlaylistItemNumber", "3");
            TuneIn(0, "pop");
            ClickOnRow(0, "tsiDownload");

            // The empty-playlist message ends the chain of continued downloads and reloads, so the
            // files are checked only after it appears.
            UI.WaitFor(() => UI.Shown("Die Playlist ist leer."));
            foreach (var title in new[] {"One", "Two", "Three", "Four"})
                Assert.True(File.Exists(UI.Dir + "music/Epsilon/Epsilon - " + title + ".mp3"), title);
            UI.WaitFor(() => !LastSharpForm.Downloading && !LastSharpForm.GettingPlaylist);
            UI.Close(Form);
        }

        [Fact]
        public void PlayAfterDownloadStartsTheExternPlayerAndTheLastLoadedMenuPlaysAndOpensTheFolder() {
            var player = Fake("player");
            var opener = Fake("xdg-open");
            // %f in the call string becomes the file path, as the expected "-f <path>" line shows.
            Open("PlayAfterDownload", "True", "ExternPlayerFile", player, "ExternPlayerCallString", "-f %f");
            TuneIn(0, "rock");
            Download(0);
            var played = "-f " + UI.Dir + "music/Alpha/Alpha - Dawn.mp3\n";
            UI.WaitFor(() => Args(player) == played);

            UI.On(Form, () => Get<ListBox>("lbLastLoaded").SelectedIndex = 0);
            UI.Click(Form, Form, "tsiPlay");
            // Playing from the last-loaded list runs the player a second time, which adds a second
            // identical line.
            UI.WaitFor(() => Args(player) == played + played);
            UI.Click(Form, Form, "tsiOpenFolder");
            // The folder is passed without a trailing slash.
            UI.WaitFor(() => Args(opener) == UI.Dir + "music/Alpha\n");
            UI.Close(Form);
        }

        [Fact]
        public void SelectAllChecksTheRowsStillToLoadAndDeselectAllNone() {
            Open();
            TuneIn(0, "rock");
            Download(0);

            ClickOnRow(1, "tsiDeselectAll");
            UI.WaitFor(() => Checked().SequenceEqual(new[] {false, false, false}));
            ClickOnRow(1, "tsiSelectAll");
            // Select all leaves row 0 unchecked because that row has already been downloaded.
            UI.WaitFor(() => Checked().SequenceEqual(new[] {false, true, true}));
            UI.Close(Form);
        }
    }
}
