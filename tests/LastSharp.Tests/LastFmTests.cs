/*
 * Runs the main window's connect, tune-in, love, ban, scrobble and error jobs against a
 * replacement server, and most theories run once per protocol. Rows builds the row texts the
 * window should show, and Told waits for a message to appear and its box to close.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using LastSharp.Classes.Static;
using LastSharp.Forms;
using LastUtility.Interfaces;
using LastUtility.Static;
using Xunit;

namespace LastSharp.Tests {
    /// <summary>The main window's Last.fm jobs against the replacement of the service, with both protocols.</summary>
    public class LastFmTests : ServiceTests {
        private static String[] Rows(String tracks) {
            // Each server track lasts two seconds, so every expected row ends in " (0:02)". An
            // empty string means no rows.
            return tracks == "" ? new String[0] : tracks.Split('|').Select(t => t + " (0:02)").ToArray();
        }

        /// <summary>Waits until the message was shown and answered.</summary>
        private void Told(String message) {
            UI.WaitFor(() => UI.Shown(message));
            // The message box is found by type name, and the wait lasts until none of them is
            // still open.
            UI.WaitFor(() => UI.On(Form, () => Application.OpenForms.Cast<Form>().All(f => f.GetType().Name != "MessageBoxForm")));
        }

        [Theory, InlineData(true), InlineData(false)]
        public void ConnectFillsThePlaylistsAndOffersAllStationsToASubscriberAndDisconnectResets(Boolean radioAPI) {
            Open(radioAPI, "anna", "secret");
            Connect();

            // Two playlists share a name, and the second is listed with "[2]".
            Assert.Equal(new object[] {"Mix", "Mix [2]"}, UI.On(Form, () => Get<ComboBox>("cbbPlaylists").Items.Cast<object>().ToArray()));
            Assert.True(UI.On(Form, () => Get<GroupBox>("gbTuneIn").Enabled));
            // A subscriber is offered nine stations, whereas the non-subscriber later gets seven.
            Assert.Equal(9, UI.On(Form, () => Get<ComboBox>("cbbTuneIn").Items.Count));
            Assert.NotEmpty(TuneIn(0, "rock"));

            UI.Click(Form, Form, "btConnect");
            // The button reads "Verbinden" while disconnected and "Trennen" while connected.
            UI.WaitFor(() => Text("btConnect") == "Verbinden");
            Assert.Null(GlobalSettings.LastFM);
            Assert.Empty(UI.On(Form, () => Get<ListView>("tracks").Items));
            Assert.Empty(UI.On(Form, () => Get<ComboBox>("cbbPlaylists").Items));
            Assert.False(UI.On(Form, () => Get<GroupBox>("gbTuneIn").Enabled));
            Assert.True(UI.On(Form, () => Get<TextBox>("username").Enabled));
            UI.Close(Form);
        }

        [Theory, InlineData(true), InlineData(false)]
        public void EachOfTheNineStationsListsItsTracksWithProgressAndCount(Boolean radioAPI) {
            Open(radioAPI, "anna", "secret");
            // Pressing Return in the password field connects, just as the button does.
            UI.Call(Form, Form, "password_KeyDown", null, new KeyEventArgs(Keys.Return));
            UI.WaitFor(() => Text("btConnect") == "Trennen");

            // Stations take a text, a playlist index or nothing. With enter: true the text is
            // confirmed by the Enter key.
            Assert.Equal(Rows("Alpha - Dawn|Alpha - Dusk|Gamma - Storm"), TuneIn(0, "rock", enter: true));
            Assert.Equal(Rows("Beta - Wave|Delta - Stone"), TuneIn(1, "Beta"));
            Assert.Equal(Rows("Gamma - Storm|Beta - Wave"), TuneIn(2, playlist: 0));
            Assert.Equal(Rows("Alpha - Dusk"), TuneIn(3, playlist: 1));
            Assert.Equal(Rows("Gamma - Storm|Alpha - Dawn"), TuneIn(4));
            Assert.Equal(Rows("Beta - Wave"), TuneIn(5));
            Assert.Equal(Rows("Delta - Stone"), TuneIn(6));
            Assert.Equal(Rows("Delta - Stone|Alpha - Dawn"), TuneIn(7, "chill", enter: true));
            Assert.True(UI.On(Form, () => Get<TextBox>("station").Enabled));
            Assert.Equal(Rows("Alpha - Dusk"), TuneIn(8));
            // The progress bar and the count label describe the last playlist fetched.
            Assert.Equal(100, UI.On(Form, () => Get<ProgressBar>("pbPlaylistProgress").Value));
            Assert.Equal("1", Text("lblPLNum"));
            Assert.Empty(UI.Messages);
            UI.Close(Form);
        }

        [Theory, InlineData(true), InlineData(false)]
        public void WithMP3LinksResolvedConnectsAndDownloadsThroughTheResolvedLink(Boolean radioAPI) {
            Open(radioAPI, "anna", "secret", "ResolveMP3", "True");
            Connect();
            TuneIn(0, "rock");
            Download(0);
            Assert.Empty(UI.Messages);
            // The session cookie goes to the service alone, not to another host such as a cover's.
            Assert.Null(Utilities.CreateRequest("http://localhost/cover.jpg", true).CookieContainer);
            UI.Close(Form);
        }

        [Fact]
        public void APlaylistLengthUnderThreeListsThatManyTracks() {
            Open("PlaylistItemNumber", "2");
            // The length setting caps the rows at two.
            Assert.Equal(Rows("Alpha - Dawn|Alpha - Dusk"), TuneIn(0, "rock"));
            UI.Close(Form);
        }

        [Theory, InlineData(true), InlineData(false)]
        public void LoveAndBanAreConfirmedAndChangeWhatTheStationsServe(Boolean radioAPI) {
            Open(radioAPI, "anna", "secret");
            Connect();
            TuneIn(0, "rock");

            ClickOnRow(0, "tsiLove");
            Told("Der Titel wurde zu Ihren Lieblingsliedern hinzugefügt.");
            ClickOnRow(2, "tsiBan");
            Told("Der Titel wurde gebannt.");

            // Loving Dawn adds it to station 8's tracks, and banning Storm removes it from station
            // 4.
            Assert.Equal(Rows("Alpha - Dusk|Alpha - Dawn"), TuneIn(8));
            Assert.Equal(Rows("Alpha - Dawn"), TuneIn(4));
            UI.Close(Form);
        }

        [Theory, InlineData(true), InlineData(false)]
        public void ScrobbleAfterDownloadAndNowPlayingReachTheServiceAndAnOldLocationTunesInAgain(Boolean radioAPI) {
            Open(radioAPI, "anna", "secret", "ScrobbleAfterDownload", "True", "PlaylistItemNumber", "3");
            Connect();
            TuneIn(0, "pop");

            Download(0);
            // A scrobble reaches the server's library as "Artist - Title".
            UI.WaitFor(() => Server.Users["anna"].Library.Any(s => s.Name == "Epsilon - Four"));
            GlobalSettings.LastFM.NowPlayingAsync(Get<IPlaylist<ILastFMTrack>>("CurrentPlaylist").Get(1));
            UI.WaitFor(() => Server.Users["anna"].NowPlaying == "Epsilon - One");

            // Tuning in elsewhere voids the locations the window holds; Yes tunes in again.
            GlobalSettings.LastFM.TuneIn("lastfm://globaltags/jazz");
            UI.Answer = DialogResult.Yes;
            Details(1);
            UI.Click(Form, Form, "btDownload");
            UI.WaitFor(() => UI.Shown("Die aktuelle Playlist ist nicht mehr gültig."));
            UI.WaitFor(() => UI.On(Form, () => Get<ListView>("tracks").Items.Count == 1 && Get<ListView>("tracks").Items[0].Text == "Epsilon - Two (0:02)"));
            UI.WaitFor(() => !LastSharpForm.GettingPlaylist);
            UI.Close(Form);
        }

        [Theory, InlineData(true), InlineData(false)]
        public void WrongPasswordSubscriberStationForANonSubscriberAndAnEmptyStationAreTold(Boolean radioAPI) {
            Open(radioAPI, "ben", "wrong");
            // Cancel answers the connection failure, after which the window must stay
            // disconnected.
            UI.Answer = DialogResult.Cancel;
            UI.Click(Form, Form, "btConnect");
            Told("Verbindung fehlgeschlagen");
            Assert.Equal("Verbinden", Text("btConnect"));
            Assert.Null(GlobalSettings.LastFM);

            // OK answers the messages that follow.
            UI.Answer = DialogResult.OK;
            UI.On(Form, () => Get<TextBox>("password").Text = "pass");
            Connect();
            Assert.Equal(7, UI.On(Form, () => Get<ComboBox>("cbbTuneIn").Items.Count));
            Assert.Empty(UI.On(Form, () => Get<ComboBox>("cbbPlaylists").Items));

            // Station 6 is for subscribers only. The server's text is quoted in the message, and
            // no rows are listed.
            Assert.Empty(TuneIn(6));
            Assert.True(UI.Shown("Es ist ein Problem beim TuneIn aufgetreten:\n\nThis station is only available to subscribers"));
            Assert.Empty(TuneIn(0, "polka"));
            Assert.True(UI.Shown("Die Playlist ist leer."));
            UI.Close(Form);
        }
    }
}
