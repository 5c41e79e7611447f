using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using LastFmServer;
using LastSharp.Classes.Static;
using LastSharp.Forms;
using LastUtility.Interfaces;

namespace LastSharp.Tests {
    /// <summary>
    /// Tests of the main window against the replacement of the Last.fm service (stubs/), started
    /// for each test on a free port with the MP3 files and users of data/.
    /// </summary>
    public abstract class ServiceTests : IDisposable {
        protected readonly Server Server;
        protected LastSharpForm Form;
        /// <summary>What is done between the fresh settings and the start.</summary>
        protected Action BeforeStart = () => {};

        protected ServiceTests() {
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            var port = ((IPEndPoint) free.LocalEndpoint).Port;
            free.Stop();
            Server = Server.Start(port, UI.Dir + "data", UI.Dir + "data/users.xml");
        }

        public void Dispose() {
            Server.Stop();
        }

        /// <summary>Starts the program for the user with the settings (name/value pairs) and connects.</summary>
        protected void Open(Boolean radioAPI, String user, String password, params String[] settings) {
            UI.Fresh("settings.xml", new[] {"LastFMAddress", Server.Address, "RadioAPI", radioAPI.ToString(), "TuneInPause", "0", "PlaylistItemNumber", "9",
                                            "Username", user, "Password", password}.Concat(settings).ToArray());
            BeforeStart();
            Form = UI.Start();
        }

        protected void Open(params String[] settings) {
            Open(true, "anna", "secret", settings);
            Connect();
        }

        protected T Get<T>(String control) {
            return UI.Get<T>(Form, control);
        }

        protected String Text(String control) {
            return UI.On(Form, () => Get<Control>(control).Text);
        }

        protected void Connect() {
            UI.Click(Form, Form, "btConnect");
            UI.WaitFor(() => Text("btConnect") == "Trennen");
        }

        /// <summary>Chooses the station (and its text or playlist), presses "Los" or Return in the station box, and returns the rows once loaded.</summary>
        protected String[] TuneIn(int index, String station = "", int playlist = 0, Boolean enter = false) {
            var messages = UI.Messages.Count;
            UI.On(Form, () => {
                Get<ComboBox>("cbbTuneIn").SelectedIndex = index;
                Get<TextBox>("station").Text = station;
                if (index == 2 || index == 3) Get<ComboBox>("cbbPlaylists").SelectedIndex = playlist;
                Get<Label>("lblPLNum").Text = "";
            });

            if (enter) UI.Call(Form, Form, "station_KeyDown", null, new KeyEventArgs(Keys.Return));
            else UI.Click(Form, Form, "btTuneIn");

            UI.WaitFor(() => (Text("lblPLNum") != "" || UI.Messages.Count > messages) && !LastSharpForm.GettingPlaylist);
            return UI.On(Form, () => Get<ListView>("tracks").Items.Cast<ListViewItem>().Select(i => i.Text).ToArray());
        }

        protected Boolean[] Checked() {
            return UI.On(Form, () => Get<ListView>("tracks").Items.Cast<ListViewItem>().Select(i => i.Checked).ToArray());
        }

        /// <summary>Selects the row and clicks the item (a button or a menu item of the window).</summary>
        protected void ClickOnRow(int row, String item) {
            UI.On(Form, () => {
                var list = Get<ListView>("tracks");
                list.SelectedItems.Clear();
                list.Items[row].Selected = true;
            });
            UI.Click(Form, Form, item);
        }

        /// <summary>Shows the row's details with a double-click.</summary>
        protected void Details(int row) {
            UI.On(Form, () => {
                var list = Get<ListView>("tracks");
                list.Items[row].Selected = true;
                UI.Call(Form, Form, "tracks_DoubleClick", list, EventArgs.Empty);
            });
        }

        /// <summary>Downloads the row with the button, as the user does, and waits for its end.</summary>
        protected void Download(int row) {
            var loaded = Get<IPlaylist<ILastFMTrack>>("LastLoaded");
            var count = loaded.Length;
            UI.WaitFor(() => !LastSharpForm.Downloading);
            Details(row);
            UI.Click(Form, Form, "btDownload");
            UI.WaitFor(() => loaded.Length > count && !LastSharpForm.Downloading);
        }
    }
}
