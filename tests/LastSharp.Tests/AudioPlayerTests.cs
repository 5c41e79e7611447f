/*
 * Tests the audio player window end to end. Each test builds a fresh program and fills the
 * playlist with silent MP3 files that it writes itself. It then drives buttons, dialogs, list
 * drags and the volume bar, and checks the list rows, the track titles, the engine's current sound
 * and the tracks handed to the session for scrobbling. Tests reach private fields and handlers of
 * AudioPlayer by name, so renaming them in the form breaks these tests. Every test ends with
 * UI.Close(form), and the playback theories run once per engine, IRRKLANG and DIRECTX.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using LastSharp.Audio;
using LastSharp.Classes.Static;
using LastSharp.Forms;
using LastUtility.Classes;
using LastUtility.Interfaces;
using LastUtility.LastFM;
using LastUtility.Static;
using Xunit;

namespace LastSharp.Tests {
    /// <summary>
    /// The audio window as the main window makes it, off Mono, over the stand-ins of irrKlang and
    /// Managed DirectX; a session that keeps its scrobbles stands for the login. Drags and clicks
    /// of the mouse are real X input (XTest).
    /// </summary>
    public class AudioPlayerTests {
        /// <summary>
        /// XTestFakeMotionEvent moves the pointer to absolute coordinates on the given screen,
        /// XTestFakeButtonEvent presses (true) or releases (false) a button, a delay of 0 means at
        /// once, and XFlush sends the queued requests to the X server.
        /// </summary>
        [DllImport("libX11.so.6")]
        private static extern IntPtr XOpenDisplay(IntPtr name);
        [DllImport("libX11.so.6")]
        private static extern int XFlush(IntPtr display);
        [DllImport("libXtst.so.6")]
        private static extern int XTestFakeMotionEvent(IntPtr display, int screen, int x, int y, ulong delay);
        [DllImport("libXtst.so.6")]
        private static extern int XTestFakeButtonEvent(IntPtr display, uint button, Boolean press, ulong delay);

        /// <summary>
        /// A null name makes XOpenDisplay use the display named by the DISPLAY environment
        /// variable, and this one connection serves every test.
        /// </summary>
        private static readonly IntPtr Display = XOpenDisplay(IntPtr.Zero);
        private static readonly String Music = UI.Dir + "music/";

        /// <summary>
        /// Takes the place of the logged-in Last.fm session with a fixed name and key, no
        /// subscription and scrobbling always allowed; only ScrobbleAsync has an effect, recording
        /// each track so that tests can assert which ones the player scrobbled.
        /// </summary>
        private class Session : ILastFM {
            public readonly List<ILastFMTrack> Scrobbled = new List<ILastFMTrack>();
            public event PlaylistProgressHandler OnPlaylistProgress { add { } remove { } }
            String ILastFM.Session { get { return "session"; } }
            public String Username { get { return "user"; } }
            public Boolean IsSubscriber { get { return false; } }
            public Boolean MayScrobble { get { return true; } }
            public void Handshake(String username, String password) { }
            public void TuneIn(String url) { }
            public IPlaylist<ILastFMTrack> GetPlaylist(int count, int second) { return null; }
            public ScrobbleResponse Scrobble(ILastFMTrack track, ScrobbleAction action) { return ScrobbleResponse.SUCCESS; }
            /// <summary>
            /// The lock keeps concurrent calls from adding to the list at the same time.
            /// </summary>
            public void ScrobbleAsync(ILastFMTrack track) { lock (Scrobbled) Scrobbled.Add(track); }
            public void NowPlayingAsync(ILastFMTrack track) { }
        }

        private readonly Session session = new Session();
        private LastSharpForm form;
        private AudioPlayer player;

        /// <summary>A silent MP3 of 32 kbit/s frames (26 ms each) with the title and "Artist" in its tags.</summary>
        private static String Mp3(String dir, String title, int seconds) {
            Directory.CreateDirectory(dir);
            var path = dir + title + ".mp3";
            var data = new byte[seconds * 1000 / 26 * 104];
            for (var i = 0; i < data.Length; i += 104) {
                // Each frame starts with the same three header bytes, and the rest of it stays
                // zero.
                Array.Copy(new byte[] {0xFF, 0xFB, 0x10}, 0, data, i, 3);
            }
            File.WriteAllBytes(path, data);
            // TagLib opens an existing file, so the tags go in after the frames are written; the
            // performer "Artist" gives rows such as "Artist - a (0:29)".
            using (var file = TagLib.File.Create(path)) {
                file.Tag.Title = title;
                file.Tag.Performers = new[] {"Artist"};
                file.Save();
            }
            return path;
        }

        private void Launch() {
            GlobalSettings.Mono = false;
            form = UI.Start();
            player = UI.Get<AudioPlayer>(form, "AudioPlayer");
            // From here on scrobbles reach session, whose Scrobbled list the tests read.
            GlobalSettings.LastFM = session;
        }

        /// <summary>A fresh program with the engine, its window shown, holding tracks of these titles and seconds.</summary>
        private void Start(String engine, int seconds, params String[] titles) {
            // The engine name is passed with the settings file before Launch, because the player's
            // engine is chosen as the form starts; the last test shows NONE leading to
            // DummyAudioPlayer.
            UI.Fresh("settings.xml", "AudioEngine", engine);
            Launch();
            UI.On(player, player.Show);
            foreach (var title in titles) {
                // Each file is written before AddTrack gets its path; all files go into Music, so
                // a title used twice overwrites the earlier file.
                var path = Mp3(Music, title, seconds);
                UI.On(player, () => player.AddTrack(path));
            }
        }

        private T Get<T>(String field) {
            return UI.Get<T>(player, field);
        }

        private void Set(String field, object value) {
            // A wrong field name makes GetField return null, so SetValue throws.
            UI.On(player, () => typeof(AudioPlayer).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(player, value));
        }

        /// <summary>
        /// Rows holds what the list box shows ("Artist - a (0:29)"), and Titles holds the titles in
        /// the player's Tracks playlist; the drag test compares the two to see that they agree.
        /// </summary>
        private String[] Rows {
            get { return UI.On(player, () => Get<ListBox>("lbTracks").Items.Cast<object>().Select(r => r.ToString()).ToArray()); }
        }

        private String[] Titles {
            get {
                return UI.On(player, () => {
                    var tracks = Get<IPlaylist<ILastFMTrack>>("Tracks");
                    return Enumerable.Range(0, tracks.Length).Select(i => tracks.Get(i).Title).ToArray();
                });
            }
        }

        private String Current {
            // Indexing Titles by CurrentTrackPos throws while no track is current (-1), so read
            // this only while one is.
            get { return Titles[Get<int>("CurrentTrackPos")]; }
        }

        private static IAudioTrack Sound {
            // PlayerEngine is static, so this is the current sound of whichever player used the
            // engine last.
            get { return AudioPlayer.PlayerEngine.CurrentTrack; }
        }

        /// <summary>Presses the left button on the control at one point and lets it go at the other.</summary>
        private static void Mouse(Control control, Point down, Point up) {
            // Both points are turned into screen coordinates, because XTest moves the pointer on
            // the whole screen, not inside the control.
            var from = UI.On(control, () => control.PointToScreen(down));
            var to = UI.On(control, () => control.PointToScreen(up));
            Thread.Sleep(300);
            XTestFakeMotionEvent(Display, 0, from.X, from.Y, 0);
            XFlush(Display);
            Thread.Sleep(100);
            XTestFakeButtonEvent(Display, 1, true, 0);
            // After the press the pointer moves in five equal steps: for down (20, 40) and up (20,
            // 140), the moves go to y = 60, 80, 100, 120 and 140, each after a flush and a 100 ms
            // pause. Equal points make a plain click.
            for (var step = 1; step <= 5; step++) {
                XFlush(Display);
                Thread.Sleep(100);
                XTestFakeMotionEvent(Display, 0, from.X + (to.X - from.X) * step / 5, from.Y + (to.Y - from.Y) * step / 5, 0);
            }
            XTestFakeButtonEvent(Display, 1, false, 0);
            XFlush(Display);
        }

        /// <summary>Answers the dialog, once it is shown, with OK (a file dialog after the name is typed).</summary>
        private static void Answer(CommonDialog dialog, String name = null) {
            const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
            // In Mono's WinForms the dialog keeps its window and controls in private fields (form,
            // fileNameComboBox, openSaveButton, okButton); reflection reaches them so that the
            // test can press OK itself.
            var window = (Form) typeof(CommonDialog).GetField("form", Private).GetValue(dialog);
            // Waiting for a visible window with a handle makes sure the typed name and the button
            // press reach a dialog that is already on screen.
            UI.WaitFor(() => window.IsHandleCreated && UI.On(window, () => window.Visible));
            UI.On(window, () => {
                if (dialog is FileDialog) {
                    ((ComboBox) typeof(FileDialog).GetField("fileNameComboBox", Private).GetValue(dialog)).Text = name;
                    ((Button) typeof(FileDialog).GetField("openSaveButton", Private).GetValue(dialog)).PerformClick();
                } else {
                    ((Button) typeof(FolderBrowserDialog).GetField("okButton", Private).GetValue(dialog)).PerformClick();
                }
            });
        }

        [Fact]
        public void AddsTheFilesChosenInTheDialog() {
            // With 0 seconds and no titles the list starts empty; the two files are made
            // afterwards only so that the dialog can choose them.
            Start("IRRKLANG", 0);
            var a = Mp3(Music, "a", 1);
            var b = Mp3(Music, "b", 3);

            // Mono's dialog would otherwise open the folder it last showed, which may be gone.
            Get<OpenFileDialog>("mp3OpenDialog").InitialDirectory = Music;
            UI.Click(player, player, "tsiAddFile");
            // Two quoted paths in the name box select both files at once.
            Answer(Get<OpenFileDialog>("mp3OpenDialog"), "\"" + a + "\" \"" + b + "\"");

            UI.WaitFor(() => Rows.Length == 2);
            // The 1 s and 3 s files last 0.988 s and 2.99 s (see Mp3), hence 0:00 and 0:02.
            Assert.Equal(new[] {"Artist - a (0:00)", "Artist - b (0:02)"}, Rows);
            UI.Close(form);
        }

        [Fact]
        public void AddsTheMP3sOfAFolderAndItsSubfolders() {
            Start("IRRKLANG", 0);
            Mp3(Music + "folder/", "a", 1);
            Mp3(Music + "folder/sub/", "b", 1);
            // The text file in the folder must not become a row.
            File.WriteAllText(Music + "folder/notes.txt", "");

            Get<FolderBrowserDialog>("mp3FolderDialog").SelectedPath = Music + "folder";
            UI.Click(player, player, "tsiAddFolder");
            Answer(Get<FolderBrowserDialog>("mp3FolderDialog"));

            UI.WaitFor(() => Rows.Length == 2);
            // The file in the folder itself comes before the one in its subfolder.
            Assert.Equal(new[] {"a", "b"}, Titles);
            UI.Close(form);
        }

        [Fact]
        public void ExportsTheListAsM3UReplacingTheChosenFile() {
            Start("IRRKLANG", 30, "a", "b");
            // This existing list is the file the export has to replace.
            File.WriteAllText(Music + "list.m3u", "#EXTM3U\nold.mp3\n");
            UI.Answer = DialogResult.Yes;

            Get<SaveFileDialog>("m3uSaveDialog").InitialDirectory = Music;
            UI.Click(player, player, "tsiExport");
            Answer(Get<SaveFileDialog>("m3uSaveDialog"), Music + "list.m3u");

            // The old file is gone for a moment before the list is written.
            UI.WaitFor(() => { try { return File.ReadAllText(Music + "list.m3u").Contains("b.mp3"); } catch (IOException) { return false; } });
            // EXTINF holds whole seconds, so files of about 29.98 s give 29; each entry is
            // followed by the track's full path.
            Assert.Equal(new[] {"#EXTM3U", "#EXTINF:29,Artist - a", Music + "a.mp3", "#EXTINF:29,Artist - b", Music + "b.mp3"}, File.ReadAllLines(Music + "list.m3u"));
            UI.Close(form);
        }

        [Fact]
        public void SavesTheListOnCloseAndTheAudioButtonShowsItAfterTheNextStart() {
            Start("IRRKLANG", 30, "a", "b");
            UI.Close(form);
            // Closing the form writes the track paths, one per line and in list order, to
            // .lib/audio under UI.Dir.
            Assert.Equal(new[] {Music + "a.mp3", Music + "b.mp3"}, File.ReadAllLines(UI.Dir + ".lib/audio"));

            Launch();
            // After the restart the list is loaded again, but the window stays hidden until the
            // button is clicked.
            Assert.False(UI.On(player, () => player.Visible));
            // Logging in enables the button.
            UI.On(form, () => UI.Get<Button>(form, "btAudioPlayer").Enabled = true);
            UI.Click(form, form, "btAudioPlayer");

            UI.WaitFor(() => UI.On(player, () => player.Visible));
            Assert.Equal(new[] {"Artist - a (0:29)", "Artist - b (0:29)"}, Rows);
            UI.Close(form);
        }

        [Fact]
        public void RemovesTracksBeforeAndAtTheCurrentOne() {
            Start("IRRKLANG", 30, "a", "b", "c");
            // b (index 1) keeps playing while rows around it are removed.
            UI.On(player, () => player.PlayTrack(1));

            // Removing a (row 0) moves b to index 0 without stopping it.
            UI.On(player, () => Get<ListBox>("lbTracks").SelectedIndex = 0);
            UI.Click(player, player, "btRemoveTrack");
            Assert.Equal(new[] {"b", "c"}, Titles);
            Assert.Equal("b", Current);
            Assert.False(Sound.IsFinished);

            // Removing b, the current track, stops the sound, leaves no current track (-1) and
            // puts placeholder text in the title label.
            UI.On(player, () => Get<ListBox>("lbTracks").SelectedIndex = 0);
            UI.Click(player, player, "btRemoveTrack");
            Assert.Equal(new[] {"Artist - c (0:29)"}, Rows);
            Assert.Equal(-1, Get<int>("CurrentTrackPos"));
            Assert.True(Sound.IsFinished);
            Assert.Equal("Wählen Sie einen Titel", UI.On(player, () => Get<Label>("lblTrackTitle").Text));
            UI.Close(form);
        }

        [Theory, InlineData("IRRKLANG"), InlineData("DIRECTX")]
        public void PlaysOnDoubleClickAndPausesResumesStepsAndStops(String engine) {
            Start(engine, 30, "a", "b", "c");
            var list = Get<ListBox>("lbTracks");
            UI.On(player, () => list.SelectedIndex = 1);
            // The double-click handler is called directly with the second row selected; it plays
            // that track, so the window title becomes its name.
            UI.Call(player, player, "lbTracks_MouseDoubleClick", list, new MouseEventArgs(MouseButtons.Left, 2, 0, 0, 0));
            Assert.Equal("Artist - b", UI.On(player, () => player.Text));
            // Position is in milliseconds, and a value over 100 shows that the sound is really
            // running.
            UI.WaitFor(() => Sound.Position > 100);

            UI.Click(player, player, "btPause");
            UI.WaitFor(() => Sound.IsPaused);
            // While paused, the position must stay the same for 300 ms.
            var paused = Sound.Position;
            Thread.Sleep(300);
            Assert.Equal(paused, Sound.Position);
            UI.Click(player, player, "btPlay");
            UI.WaitFor(() => Sound.Position > paused);

            UI.Click(player, player, "btNext");
            UI.WaitFor(() => UI.On(player, () => player.Text) == "Artist - c");
            UI.Click(player, player, "btPrevious");
            UI.WaitFor(() => UI.On(player, () => player.Text) == "Artist - b");

            // Stop finishes the sound and enables Play, which starts the track again from its
            // first second.
            UI.Click(player, player, "btStop");
            UI.WaitFor(() => Sound.IsFinished);
            Assert.True(UI.On(player, () => Get<Button>("btPlay").Enabled));
            UI.Click(player, player, "btPlay");
            UI.WaitFor(() => AudioPlayer.PlayerEngine.IsPlaying);
            Assert.InRange(Sound.Position, 0, 1000);
            UI.Close(form);
        }

        [Theory, InlineData("IRRKLANG"), InlineData("DIRECTX")]
        public void SeeksWithTheBarAndSetsTheVolumeByAClickOnItsBar(String engine) {
            Start(engine, 30, "a");
            UI.On(player, () => player.PlayTrack(0));

            var bar = Get<TrackBar>("tbTrackPosition");
            UI.On(player, () => {
                // Setting Value from code raises no Scroll event, so the handler is called by
                // hand. The bar counts seconds, so 20 must move the sound to between 20000 and
                // 21000 ms.
                bar.Value = 20;
                UI.Call(player, player, "tbTrackPosition_Scroll", bar, EventArgs.Empty);
            });
            Assert.InRange(Sound.Position, 20000, 21000);

            var volume = Get<ProgressBar>("pbVolume");
            // A real click, with the same point for press and release, at (5, 9) on the volume
            // bar; the test then waits for a value above 70.
            Mouse(volume, new Point(5, 9), new Point(5, 9));
            UI.WaitFor(() => UI.On(player, () => volume.Value) > 70);
            var engineVolume = engine == "IRRKLANG"
                ? UI.Get<IrrKlang.ISoundEngine>(AudioPlayer.PlayerEngine, "engine").SoundVolume
                : Math.Pow(10, UI.Get<Microsoft.DirectX.AudioVideoPlayback.Audio>(UI.Get<object>(AudioPlayer.PlayerEngine, "current"), "Audio").Volume / 2000.0);
            var shown = UI.On(player, () => volume.Value) / 100.0;
            // The engine's volume must match the bar's percentage within 0.01.
            Assert.InRange(engineVolume, shown - 0.01, shown + 0.01);
            UI.Close(form);
        }

        [Theory, InlineData("IRRKLANG"), InlineData("DIRECTX")]
        public void PlaysTheNextTrackAtTheEndAndScrobblesTheEndedOne(String engine) {
            // Tracks of 1 s (38 frames, 0.988 s) end almost at once.
            Start(engine, 1, "a", "b");
            UI.On(player, () => player.PlayTrack(0));
            // Dating the start 60 s back makes a count as played long enough to be scrobbled when
            // it ends.
            Set("StartedPlayingTime", Utilities.UnixTimestamp() - 60);

            UI.WaitFor(() => UI.On(player, () => player.Text) == "Artist - b");
            // Only a, the track that ended, is scrobbled; b has only just started.
            Assert.Equal(new[] {"a"}, session.Scrobbled.Select(t => t.Title));
            UI.Close(form);
        }

        [Fact]
        public void ScrobblesAnEndedTrackPlayedMoreThan30sAndHalfItsLengthOr4Minutes() {
            Start("IRRKLANG", 30, "local");
            var local = Get<IPlaylist<ILastFMTrack>>("Tracks").Get(0);
            // Puts the one track in a new list as the current track, dates its start the given
            // seconds back, and reports whether stopping the sound, finished or not, scrobbles it.
            Func<ILastFMTrack, int, Boolean, Boolean> scrobbled = (track, seconds, finished) => {
                var tracks = new BasicPlaylist<ILastFMTrack>("AudioPlayer");
                tracks.Add(track);
                Set("Tracks", tracks);
                Set("CurrentTrackPos", 0);
                Set("StartedPlayingTime", Utilities.UnixTimestamp() - seconds);
                session.Scrobbled.Clear();
                UI.On(player, () => player.OnSoundStopped(null, finished));
                return session.Scrobbled.Contains(track);
            };
            // Tracks with an http location count as streams here.
            Func<int, ILastFMTrack> stream = seconds => new Track("t", "a", "b", seconds * 1000, "http://127.0.0.1:1/t.mp3", "");

            // 25 s of a 40 s track is under 30 s; 95 s of 200 s is under half (100 s); 105 s of
            // 200 s passes half; 245 s of 600 s is under half (300 s) but over 4 minutes (240 s).
            Assert.False(scrobbled(stream(40), 25, true));
            Assert.False(scrobbled(stream(200), 95, true));
            Assert.True(scrobbled(stream(200), 105, true));
            Assert.True(scrobbled(stream(600), 245, true));
            // A stream that stops has ended; a file that is stopped has not.
            Assert.True(scrobbled(stream(40), 35, false));
            // The 30 s local file has played 35 s, but it was stopped rather than finished, so it
            // is not scrobbled.
            Assert.False(scrobbled(local, 35, false));
            UI.Close(form);
        }

        [Fact]
        public void DragsARowDownUpAndBelowTheLastWhileTheCurrentTrackKeepsPlaying() {
            Start("IRRKLANG", 30, "a", "b", "c", "d");
            UI.On(player, () => player.PlayTrack(1));
            var list = Get<ListBox>("lbTracks");
            // Gives a point inside row i, 20 px from its left edge and 5 px below its top.
            Func<int, Point> row = i => UI.On(player, () => list.GetItemRectangle(i).Location + new Size(20, 5));

            // c (row 2), dropped 5 px above the list's bottom edge, below the last row, moves to
            // the end: a, b, d, c.
            Mouse(list, row(2), new Point(20, UI.On(player, () => list.ClientSize.Height) - 5));
            UI.WaitFor(() => Titles.SequenceEqual(new[] {"a", "b", "d", "c"}));
            Assert.Equal("b", Current);

            // a (row 0), dropped on row 2 of a, b, d, c, gives b, d, a, c.
            Mouse(list, row(0), row(2));
            UI.WaitFor(() => Titles.SequenceEqual(new[] {"b", "d", "a", "c"}));
            Assert.Equal("b", Current);

            // A row let go beside the list stays in it (the last check finds a lost row).
            Mouse(list, row(1), new Point(-100, 20));
            // The drag of d (row 1) to x = -100 leaves the order alone; then c (row 3), dropped on
            // row 0, comes first: c, b, d, a.
            Mouse(list, row(3), row(0));
            UI.WaitFor(() => Titles.SequenceEqual(new[] {"c", "b", "d", "a"}));
            Assert.Equal("b", Current);
            // The dragged row's copy is dropped, then the row itself removed.
            UI.WaitFor(() => Rows.SequenceEqual(Titles.Select(t => "Artist - " + t + " (0:29)")));
            UI.Close(form);
        }

        [Fact]
        public void WithoutAnEngineTheDummyPlaysNothingAndTheWindowSaysSo() {
            // With NONE as the engine, the form starts with DummyAudioPlayer, says that the player
            // is unavailable, and AddTrack answers every track with -1.
            UI.Fresh("settings.xml", "AudioEngine", "NONE");
            Launch();

            UI.WaitFor(() => UI.Shown("Der AudioPlayer steht nicht zur Verfügung"));
            Assert.IsType<DummyAudioPlayer>(AudioPlayer.PlayerEngine);
            Assert.Equal(-1, UI.On(player, () => player.AddTrack(Mp3(Music, "a", 1))));
            UI.Close(form);
        }
    }
}
