using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using LastFmServer;
using LastSharp.Classes.Static;
using LastSharp.Forms;
using LastUtility.Interfaces;
using Xunit;

namespace LastSharp.Tests {
    /// <summary>
    /// The main window's Last.fm jobs against the replacement of the service (stubs/), started
    /// for each test on a free port with the MP3 files and users of data/.
    /// </summary>
    public class LastFmTests : IDisposable {
        private readonly Server server;

        public LastFmTests() {
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            var port = ((IPEndPoint) free.LocalEndpoint).Port;
            free.Stop();
            server = Server.Start(port, UI.Dir + "data", UI.Dir + "data/users.xml");
        }

        public void Dispose() {
            server.Stop();
        }

        private LastSharpForm Start(Boolean radioAPI, String user, String password, params String[] settings) {
            UI.Fresh("settings.xml", new[] {"LastFMAddress", server.Address, "RadioAPI", radioAPI.ToString(), "TuneInPause", "0", "PlaylistItemNumber", "9",
                                            "Username", user, "Password", password}.Concat(settings).ToArray());
            return UI.Start();
        }

        private static String Text(LastSharpForm form, String control) {
            return UI.On(form, () => UI.Get<Control>(form, control).Text);
        }

        private static void Connect(LastSharpForm form) {
            UI.Click(form, form, "btConnect");
            UI.WaitFor(() => Text(form, "btConnect") == "Trennen");
        }

        /// <summary>Chooses the station (and its text or playlist), presses "Los" or Return in the station box, and returns the rows once loaded.</summary>
        private static String[] TuneIn(LastSharpForm form, int index, String station = "", int playlist = 0, Boolean enter = false) {
            var messages = UI.Messages.Count;
            UI.On(form, () => {
                UI.Get<ComboBox>(form, "cbbTuneIn").SelectedIndex = index;
                UI.Get<TextBox>(form, "station").Text = station;
                if (index == 2 || index == 3) UI.Get<ComboBox>(form, "cbbPlaylists").SelectedIndex = playlist;
                UI.Get<Label>(form, "lblPLNum").Text = "";
            });

            if (enter) UI.Call(form, form, "station_KeyDown", null, new KeyEventArgs(Keys.Return));
            else UI.Click(form, form, "btTuneIn");

            UI.WaitFor(() => (Text(form, "lblPLNum") != "" || UI.Messages.Count > messages) && !LastSharpForm.GettingPlaylist);
            return UI.On(form, () => UI.Get<ListView>(form, "tracks").Items.Cast<ListViewItem>().Select(i => i.Text).ToArray());
        }

        private static String[] Rows(String tracks) {
            return tracks == "" ? new String[0] : tracks.Split('|').Select(t => t + " (0:02)").ToArray();
        }

        /// <summary>
        /// Downloads the row as the window does. Under Mono the test host at times loses the
        /// download's events posted to the window's thread, so they come on a worker thread.
        /// </summary>
        private static void Download(LastSharpForm form, int row) {
            UI.On(form, () => {
                SynchronizationContext.SetSynchronizationContext(null);
                UI.Call(form, form, "opDownload", row);
            });
        }

        /// <summary>Waits until the message was shown and answered.</summary>
        private static void Told(LastSharpForm form, String message) {
            UI.WaitFor(() => UI.Shown(message));
            UI.WaitFor(() => UI.On(form, () => Application.OpenForms.Count == 1));
        }

        private static void ClickOnRow(LastSharpForm form, int row, String item) {
            UI.On(form, () => {
                var list = UI.Get<ListView>(form, "tracks");
                list.SelectedItems.Clear();
                list.Items[row].Selected = true;
            });
            UI.Click(form, form, item);
        }

        [Theory, InlineData(true), InlineData(false)]
        public void ConnectFillsThePlaylistsAndOffersAllStationsToASubscriberAndDisconnectResets(Boolean radioAPI) {
            var form = Start(radioAPI, "anna", "secret");
            Connect(form);

            Assert.Equal(new object[] {"Mix", "Mix [2]"}, UI.On(form, () => UI.Get<ComboBox>(form, "cbbPlaylists").Items.Cast<object>().ToArray()));
            Assert.True(UI.On(form, () => UI.Get<GroupBox>(form, "gbTuneIn").Enabled));
            Assert.Equal(9, UI.On(form, () => UI.Get<ComboBox>(form, "cbbTuneIn").Items.Count));
            Assert.NotEmpty(TuneIn(form, 0, "rock"));

            UI.Click(form, form, "btConnect");
            UI.WaitFor(() => Text(form, "btConnect") == "Verbinden");
            Assert.Null(GlobalSettings.LastFM);
            Assert.Empty(UI.On(form, () => UI.Get<ListView>(form, "tracks").Items));
            Assert.Empty(UI.On(form, () => UI.Get<ComboBox>(form, "cbbPlaylists").Items));
            Assert.False(UI.On(form, () => UI.Get<GroupBox>(form, "gbTuneIn").Enabled));
            Assert.True(UI.On(form, () => UI.Get<TextBox>(form, "username").Enabled));
            UI.Close(form);
        }

        [Theory, InlineData(true), InlineData(false)]
        public void EachOfTheNineStationsListsItsTracksWithProgressAndCount(Boolean radioAPI) {
            var form = Start(radioAPI, "anna", "secret");
            UI.Call(form, form, "password_KeyDown", null, new KeyEventArgs(Keys.Return));
            UI.WaitFor(() => Text(form, "btConnect") == "Trennen");

            Assert.Equal(Rows("Alpha - Dawn|Alpha - Dusk|Gamma - Storm"), TuneIn(form, 0, "rock", enter: true));
            Assert.Equal(Rows("Beta - Wave|Delta - Stone"), TuneIn(form, 1, "Beta"));
            Assert.Equal(Rows("Gamma - Storm|Beta - Wave"), TuneIn(form, 2, playlist: 0));
            Assert.Equal(Rows("Alpha - Dusk"), TuneIn(form, 3, playlist: 1));
            Assert.Equal(Rows("Gamma - Storm|Alpha - Dawn"), TuneIn(form, 4));
            Assert.Equal(Rows("Beta - Wave"), TuneIn(form, 5));
            Assert.Equal(Rows("Delta - Stone"), TuneIn(form, 6));
            Assert.Equal(Rows("Delta - Stone|Alpha - Dawn"), TuneIn(form, 7, "chill", enter: true));
            Assert.True(UI.On(form, () => UI.Get<TextBox>(form, "station").Enabled));
            Assert.Equal(Rows("Alpha - Dusk"), TuneIn(form, 8));
            Assert.Equal(100, UI.On(form, () => UI.Get<ProgressBar>(form, "pbPlaylistProgress").Value));
            Assert.Equal("1", Text(form, "lblPLNum"));
            Assert.Empty(UI.Messages);
            UI.Close(form);
        }

        [Theory, InlineData(true), InlineData(false)]
        public void LoveAndBanAreConfirmedAndChangeWhatTheStationsServe(Boolean radioAPI) {
            var form = Start(radioAPI, "anna", "secret");
            Connect(form);
            TuneIn(form, 0, "rock");

            ClickOnRow(form, 0, "tsiLove");
            Told(form, "Der Titel wurde zu Ihren Lieblingsliedern hinzugefügt.");
            ClickOnRow(form, 2, "tsiBan");
            Told(form, "Der Titel wurde gebannt.");

            Assert.Equal(Rows("Alpha - Dusk|Alpha - Dawn"), TuneIn(form, 8));
            Assert.Equal(Rows("Alpha - Dawn|Alpha - Dusk"), TuneIn(form, 0, "rock"));
            UI.Close(form);
        }

        [Theory, InlineData(true), InlineData(false)]
        public void ScrobbleAfterDownloadAndNowPlayingReachTheServiceAndAnOldLocationAsksToRetune(Boolean radioAPI) {
            var form = Start(radioAPI, "anna", "secret", "ScrobbleAfterDownload", "True");
            Connect(form);
            TuneIn(form, 0, "rock");

            Download(form, 0);
            UI.WaitFor(() => UI.On(form, () => UI.Get<ListBox>(form, "lblLastLoaded").Items[0].ToString().Contains("Alpha - Dawn")));
            UI.WaitFor(() => server.Users["anna"].Library.Any(s => s.Name == "Alpha - Dawn"));
            Assert.True(File.Exists(UI.Dir + "music/Alpha/Alpha - Dawn.mp3"));

            var playlist = UI.Get<IPlaylist<ILastFMTrack>>(form, "CurrentPlaylist");
            GlobalSettings.LastFM.NowPlayingAsync(playlist.Get(1));
            UI.WaitFor(() => server.Users["anna"].NowPlaying == "Alpha - Dusk");

            // Tuning in elsewhere voids the locations the window holds.
            UI.WaitFor(() => !LastSharpForm.Downloading && UI.On(form, () => UI.Get<Button>(form, "btTuneIn").Enabled));
            GlobalSettings.LastFM.TuneIn("lastfm://globaltags/jazz");
            Download(form, 1);
            Told(form, "Die aktuelle Playlist ist nicht mehr gültig.");
            UI.Close(form);
        }

        [Theory, InlineData(true), InlineData(false)]
        public void WrongPasswordSubscriberStationForANonSubscriberAndAnEmptyStationAreTold(Boolean radioAPI) {
            var form = Start(radioAPI, "ben", "wrong");
            UI.Answer = DialogResult.Cancel;
            UI.Click(form, form, "btConnect");
            Told(form, "Verbindung fehlgeschlagen");
            Assert.Equal("Verbinden", Text(form, "btConnect"));
            Assert.Null(GlobalSettings.LastFM);

            UI.Answer = DialogResult.OK;
            UI.On(form, () => UI.Get<TextBox>(form, "password").Text = "pass");
            Connect(form);
            Assert.Equal(7, UI.On(form, () => UI.Get<ComboBox>(form, "cbbTuneIn").Items.Count));
            Assert.Empty(UI.On(form, () => UI.Get<ComboBox>(form, "cbbPlaylists").Items));

            Assert.Empty(TuneIn(form, 6));
            Assert.True(UI.Shown("Es ist ein Problem beim TuneIn aufgetreten:\n\nThis station is only available to subscribers"));
            Assert.Empty(TuneIn(form, 0, "polka"));
            Assert.True(UI.Shown("Die Playlist ist leer."));
            UI.Close(form);
        }
    }
}
