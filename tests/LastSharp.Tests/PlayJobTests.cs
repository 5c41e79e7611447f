/*
 * Plays tracks from the main window's jobs, using the ServiceTests helpers for opening, tuning in
 * and downloading. It checks the AudioPlayer window, its engine and the test server's record of
 * what is now playing.
 */
using System.Linq;
using System.Windows.Forms;
using LastSharp.Classes.Static;
using LastSharp.Forms;
using Xunit;

namespace LastSharp.Tests {
    /// <summary>The main window's jobs of the audio player (GlobalSettings.Mono false) with tracks of the replacement of Last.fm.</summary>
    public class PlayJobTests : ServiceTests {
        /// <summary>
        /// Looks the player up by name on each read, so it always returns whatever instance
        /// currently exists.
        /// </summary>
        private AudioPlayer Player {
            get { return Get<AudioPlayer>("AudioPlayer"); }
        }

        public PlayJobTests() {
            // xUnit creates a new instance for every test, so this constructor sets the hook again
            // before each start.
            BeforeStart = () => GlobalSettings.Mono = false;
        }

        [Fact]
        public void DownloadedTrackIsPlayedInTheAudioPlayer() {
            Open("PlayAfterDownload", "True");
            TuneIn(0, "rock");
            Download(0);

            // The test waits for both conditions: the engine must be playing and the window title
            // must read "artist - title".
            UI.WaitFor(() => AudioPlayer.PlayerEngine.IsPlaying && UI.On(Player, () => Player.Text) == "Alpha - Dawn");
            Assert.True(UI.On(Player, () => Player.Visible));
            // The test server's user record is also expected to receive the now-playing track.
            UI.WaitFor(() => Server.Users["anna"].NowPlaying == "Alpha - Dawn");
            UI.Close(Form);
        }

        [Fact]
        public void LastLoadedPlayPlaysTheDownloadedFile() {
            Open();
            TuneIn(0, "rock");
            Download(0);
            // A playlist length of 1 shows that the download reached the player before the test
            // uses the lbLastLoaded row.
            UI.WaitFor(() => UI.On(Player, () => Player.PlaylistLength) == 1);

            UI.On(Form, () => Get<ListBox>("lbLastLoaded").SelectedIndex = 0);
            UI.Click(Form, Form, "tsiPlay");
            UI.WaitFor(() => AudioPlayer.PlayerEngine.IsPlaying && UI.On(Player, () => Player.Text) == "Alpha - Dawn");
            // This track is played from the downloaded file, not streamed.
            Assert.False(UI.On(Player, Player.CurrentTrackIsStream));
            Assert.Equal(1, UI.On(Player, () => Player.PlaylistLength));
            UI.Close(Form);
        }

        [Fact]
        public void PlayOnlyStreamsTheTrackAfterTheWarningAndRetiresTheRowsUpToIt() {
            Open();
            TuneIn(0, "rock");
            // The preset answer accepts the stream warning that the play-only action raises.
            UI.Answer = DialogResult.Yes;

            // Row index 1 is the second track.
            ClickOnRow(1, "tsiPlayOnly");
            UI.WaitFor(() => AudioPlayer.PlayerEngine.IsPlaying && UI.On(Player, () => Player.Text) == "Alpha - Dusk");
            Assert.True(UI.Shown(LanguageManager.M("StreamWarning")));
            Assert.False(GlobalSettings.ShowStreamWarning);
            Assert.True(UI.On(Player, Player.CurrentTrackIsStream));
            // Rows 0 and 1 are unchecked because they are retired up to the played row. Row 2
            // stays checked.
            Assert.Equal(new[] {false, false, true}, Checked());
            Assert.Equal("Dusk (0:02)", Text("lblTrackTitle"));
            UI.Close(Form);
        }
    }
}
