/*
 * Runs the main window of a Last.fm radio downloader. The user logs in, picks a station, sees its
 * playlist as a list of checkable tracks and downloads tracks one at a time into the music
 * directory. Tune-in, playlist loading and automatic continuation run on worker threads and reach
 * the controls through Invoke and the ThreadSafe helpers. GlobalSettings carries the settings, the
 * Last.fm client and the paths shared by every step. Each track's download-finished event calls
 * DownloadFinished, which records the file and, with auto-continue on, calls opContinue to pick
 * the next checked row, reloading the station when the list runs out.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using LastUtility;
using LastUtility.Classes;
using LastUtility.Interfaces;
using LastUtility.LastFM;
using LastUtility.LastFmAPI;
using LastUtility.Static;
using LastUtility.TrackDataPlugin;
using LastSharp.Classes.Static;
using System.Text.RegularExpressions;
using LastUtility.SettingsContainer;
using LastFM = LastUtility.LastFM.LastFM;

namespace LastSharp.Forms {
    /// <summary>
    /// Keeps the loaded playlist and the track list in step by row index: row i of tracks shows
    /// CurrentPlaylist.Get(i), and CurrentTrackIndex names the row shown in the details panel.
    /// </summary>
    public class LastSharpForm : Form {
        /// <summary>
        /// Hands the tune-in pause from GlobalSettings to the Last.fm client, which receives this
        /// helper in InitLastFMRadio.
        /// </summary>
        class LastSharpLastFMHelper : ILastFMHelper {
            public int GetTuneInPause() {
                return GlobalSettings.TuneInPause;
            }
        }

        /// <summary>
        /// Prepares outgoing HttpWebRequest and WebClient calls for the Last.fm clients and for the
        /// shared Utilities helpers; the constructor installs one instance for both.
        /// </summary>
        class LastSharpConnection : IConnectionSettings {
            public void ApplySettings(HttpWebRequest request, bool proxyIfAvailable) {
                // The user agent is set before any early return, so requests carry the client
                // version string even when no proxy is configured.
                request.UserAgent = GlobalSettings.LastFMClientVersionString;

                // When MP3 resolving is on and a session exists, the session cookie is sent to the
                // Last.fm service's host alone.
                if (GlobalSettings.ResolveMP3 && GlobalSettings.LastFM != null && GlobalSettings.LastFM.Session != null &&
                    request.RequestUri.Host == new Uri(GlobalSettings.LastFMAddress).Host) {
                    // A fresh container per request holds just the session cookie, scoped to the
                    // request's host with path /.
                    request.CookieContainer = new CookieContainer();
                    request.CookieContainer.Add(new Cookie("Session", GlobalSettings.LastFM.Session, "/", request.RequestUri.Host));
                }

                // Nothing more is done when the caller asks for no proxy or the proxy host setting
                // is empty.
                if (!proxyIfAvailable || GlobalSettings.ProxyHost == "")
                    return;

                // The host setting is split at the first colon into at most two parts. A value
                // like host:8080 gives host and port 8080, while a bare host keeps the default
                // port 80.
                var ar = GlobalSettings.ProxyHost.Split(new[] {':'}, 2);
                var port = 80;

                if (ar.Length == 2) {
                    // A port that does not parse, such as host:abc, leaves the port at 80 instead
                    // of failing the request.
                    try { port = Convert.ToInt32(ar[1]); } catch {}
                }

                try {
                    // BypassProxyOnLocal sends requests for local addresses directly, skipping the
                    // proxy.
                    var wp = new WebProxy(ar[0], port) {
                        BypassProxyOnLocal = true
                    };

                    // Credentials are attached only when a proxy username is set; the stored
                    // password goes with it as it is.
                    if (GlobalSettings.ProxyUsername != "")
                        wp.Credentials = new NetworkCredential(GlobalSettings.ProxyUsername, GlobalSettings.ProxyPassword);
                    request.Proxy = wp;
                } catch (Exception ex) {
                    // If the proxy can't be built, the error is logged with host and username, and
                    // no proxy is set on the request here.
                    Log.DumpException("LastSharpDH.SetProxy", ex, GlobalSettings.ProxyHost + "/" + GlobalSettings.ProxyUsername);
                }
            }

            /// <summary>
            /// Same proxy parsing as the request overload, for WebClient downloads; no user agent
            /// or session cookie is set on this path.
            /// </summary>
            public void ApplySettings(WebClient client, bool proxyIfAvailable) {
                if (!proxyIfAvailable || GlobalSettings.ProxyHost == "")
                    return;

                var ar = GlobalSettings.ProxyHost.Split(new[] {':'}, 2);
                var port = 80;

                if (ar.Length == 2) {
                    try { port = Convert.ToInt32(ar[1]); } catch {}
                }

                try {
                    var wp = new WebProxy(ar[0], port) {
                        BypassProxyOnLocal = true
                    };

                    if (GlobalSettings.ProxyUsername != "")
                        wp.Credentials = new NetworkCredential(GlobalSettings.ProxyUsername, GlobalSettings.ProxyPassword);
                    client.Proxy = wp;
                } catch (Exception ex) {
                    Log.DumpException("LastSharpDH.SetProxy", ex, GlobalSettings.ProxyHost + "/" + GlobalSettings.ProxyUsername);
                }
            }
        }

        /// <summary>
        /// Set while opTuneIn fetches a playlist. opContinue polls it from another thread while it
        /// waits for a reload, which is why the field is volatile.
        /// </summary>
        public static volatile Boolean GettingPlaylist = false;
        /// <summary>
        /// True from the start of a download until DownloadFinished runs. The context menu,
        /// play-only and close logic read it.
        /// </summary>
        public static volatile Boolean Downloading = false;

        /// <summary>
        /// Upper bound on the track rows opContinue may examine without starting a download. It
        /// stops endless reloads when no track matches.
        /// </summary>
        private static readonly int MaxContinueDownloadTries = 250;
        /// <summary>
        /// Enabled state of the tune-in controls. TuneInToggle flips it, and callers set it first
        /// when they need a fixed result.
        /// </summary>
        private static Boolean TuneInEnabled = true;

        /// <summary>
        /// Owns the context menus, image list, tray icon and tooltips created with it, and is
        /// disposed together with the form.
        /// </summary>
        private IContainer components;
        private GroupBox gbLogin;
        private Button btConnect;
        private GroupBox gbTuneIn;
        private Button btTuneIn;
        private TextBox station;
        private GroupBox gbCurrent;
        private Label lblTrackTitle;
        private Label lblTrackArtist;
        private PictureBox pbTrackImage;
        private ProgressBar pbDownload;
        private Button btDownload;
        private Label lblPercent;
        private ProgressBar pbPlaylistProgress;
        private Label lblPLNum;
        /// <summary>
        /// Station type. Its index selects the path in GetTuneInURL and the filter key in
        /// GetFilter; opLogin removes items 7 and 8 for non-subscribers.
        /// </summary>
        private ComboBox cbbTuneIn;
        private Label lblLastDownloaded;
        private GroupBox gbButtons;
        private Button btQuit;
        private Button btAbout;
        private ImageList ButtonList;
        private Button btAudioPlayer;
        private ContextMenuStrip cmTrackOptions;
        private ToolStripMenuItem tsiShowDetails;
        private ToolStripMenuItem tsiDownload;
        private ToolStripMenuItem tsiPlayOnly;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripMenuItem tsiSelectAll;
        private ToolStripMenuItem tsiDeselectAll;
        private ListView tracks;
        private ColumnHeader column1;
        private ListBox lbLastLoaded;
        private NotifyIcon niLastSharp;
        private ComboBox comboBox1;
        private ComboBox comboBox2;
        private CheckBox cbAuto;
        private CheckBox cbPlayAfterDownload;
        private CheckBox cbScrobble;
        private Button btFurther;
        private CheckBox cbFilter;
        /// <summary>
        /// Indexes 0 to 2 choose the artist, album or complex text filter and index 3 a filter
        /// file; the index is cast to FilterSettings when stored.
        /// </summary>
        private ComboBox cbbFilter;
        private TextBox txtFilter;
        private GroupBox gbQuickSettings;
        private ToolStripSeparator toolStripSeparator2;
        private ToolStripMenuItem tsiLove;
        private ToolStripMenuItem tsiBan;
        /// <summary>
        /// Sits in the same place as the station box. It is shown for the playlist tune-in types,
        /// and its index maps into UserPlaylists.
        /// </summary>
        private ComboBox cbbPlaylists;
        private ContextMenuStrip cmLastLoaded;
        private ToolStripMenuItem tsiPlay;
        private ToolStripMenuItem tsiOpenFolder;
        private ToolTip ttFilterInfo;
        /// <summary>
        /// Lists file names in the same order as filterFiles, so its selected index picks the full
        /// path.
        /// </summary>
        private ComboBox cbbFilterFile;
        private Button btReloadFilterFile;
        private ToolTip ttInfo;
        private Button btNewLastSharp;
        private ContextMenuStrip cmNewLastSharp;
        private ToolStripMenuItem miNewLastSharp;
        private ToolStripMenuItem miNewSettingsFile;
        private CheckBox cbReloadPlaylist;
        private ToolStripTextBox txtSettingsName;
        private ToolStripSeparator toolStripSeparator3;
        private Label lblPassword;
        private TextBox password;
        private Label lblUsername;
        private TextBox username;

        /// <summary>
        /// Playlist behind the track rows; null before the first tune-in and while a new one loads.
        /// </summary>
        private IPlaylist<ILastFMTrack> CurrentPlaylist = null;
        /// <summary>
        /// Row of the track shown in the details panel, -1 when none. ResetCurrentTrack restores
        /// -1, so opContinue then scans from row 0.
        /// </summary>
        private int CurrentTrackIndex = -1;
        /// <summary>
        /// Downloaded tracks in completion order, oldest first, while lbLastLoaded lists them
        /// newest first.
        /// </summary>
        private IPlaylist<ILastFMTrack> LastLoaded = new BasicPlaylist<ILastFMTrack>("Last Loaded");
        /// <summary>
        /// Playlist keys returned at login, in the same order as the cbbPlaylists items.
        /// </summary>
        private List<int> UserPlaylists = new List<int>();
        /// <summary>
        /// Chooses LastFMRadio over the API-key LastFM client in InitLastFMRadio. The constructor
        /// reads it from the settings.
        /// </summary>
        private Boolean UseLastFMRadioAPI = true;
        /// <summary>
        /// Full paths of the loaded filter files, in the same order as the cbbFilterFile items.
        /// </summary>
        private List<String> filterFiles = new List<string>();
        private LastSharpLastFMHelper LastFMHelper;
        private LastSharpConnection ConnectionSettings;
        /// <summary>
        /// Names of extra settings files listed in the new-window menu; settings.xml is left out.
        /// </summary>
        private List<String> SettingFiles = new List<String>();
        /// <summary>
        /// The built-in player window. It stays null under Mono.
        /// </summary>
        private AudioPlayer AudioPlayer;

        /// <summary>
        /// Lower-cased station text from the last tag or similar-artist tune-in, empty for other
        /// types. GetFilter builds the filter-file key from it.
        /// </summary>
        private String TuneInString = "";

        protected override void Dispose(bool disposing) {
            if (disposing && components != null) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds and wires the controls. The tune-in group, the download and audio buttons and
        /// most filter controls start disabled, and the playlist and filter-file pickers start
        /// hidden; login, cbAuto and the filter handlers change that later. cbbPlaylists lies over
        /// the station box, and cbbFilterFile over txtFilter, so the handlers switch which one is
        /// visible. The username and password boxes both send keys to password_KeyDown.
        /// </summary>
        private void InitializeComponent() {
            components = new Container();
            var resources = new ComponentResourceManager(typeof(LastSharpForm));
            gbLogin = new GroupBox();
            btNewLastSharp = new Button();
            cmNewLastSharp = new ContextMenuStrip(components);
            miNewLastSharp = new ToolStripMenuItem();
            miNewSettingsFile = new ToolStripMenuItem();
            txtSettingsName = new ToolStripTextBox();
            toolStripSeparator3 = new ToolStripSeparator();
            btConnect = new Button();
            lblPassword = new Label();
            password = new TextBox();
            lblUsername = new Label();
            username = new TextBox();
            gbTuneIn = new GroupBox();
            cbbPlaylists = new ComboBox();
            tracks = new ListView();
            column1 = new ColumnHeader();
            cmTrackOptions = new ContextMenuStrip(components);
            tsiShowDetails = new ToolStripMenuItem();
            tsiDownload = new ToolStripMenuItem();
            tsiPlayOnly = new ToolStripMenuItem();
            toolStripSeparator1 = new ToolStripSeparator();
            tsiSelectAll = new ToolStripMenuItem();
            tsiDeselectAll = new ToolStripMenuItem();
            toolStripSeparator2 = new ToolStripSeparator();
            tsiLove = new ToolStripMenuItem();
            tsiBan = new ToolStripMenuItem();
            cbbTuneIn = new ComboBox();
            lblPLNum = new Label();
            pbPlaylistProgress = new ProgressBar();
            btTuneIn = new Button();
            station = new TextBox();
            gbCurrent = new GroupBox();
            lbLastLoaded = new ListBox();
            cmLastLoaded = new ContextMenuStrip(components);
            tsiPlay = new ToolStripMenuItem();
            tsiOpenFolder = new ToolStripMenuItem();
            lblLastDownloaded = new Label();
            lblPercent = new Label();
            pbDownload = new ProgressBar();
            btDownload = new Button();
            ButtonList = new ImageList(components);
            pbTrackImage = new PictureBox();
            lblTrackArtist = new Label();
            lblTrackTitle = new Label();
            btAudioPlayer = new Button();
            gbButtons = new GroupBox();
            btAbout = new Button();
            btQuit = new Button();
            niLastSharp = new NotifyIcon(components);
            comboBox1 = new ComboBox();
            comboBox2 = new ComboBox();
            cbAuto = new CheckBox();
            cbPlayAfterDownload = new CheckBox();
            cbScrobble = new CheckBox();
            btFurther = new Button();
            cbFilter = new CheckBox();
            cbbFilter = new ComboBox();
            txtFilter = new TextBox();
            gbQuickSettings = new GroupBox();
            cbReloadPlaylist = new CheckBox();
            btReloadFilterFile = new Button();
            cbbFilterFile = new ComboBox();
            ttFilterInfo = new ToolTip(components);
            ttInfo = new ToolTip(components);
            gbLogin.SuspendLayout();
            cmNewLastSharp.SuspendLayout();
            gbTuneIn.SuspendLayout();
            cmTrackOptions.SuspendLayout();
            gbCurrent.SuspendLayout();
            cmLastLoaded.SuspendLayout();
            ((ISupportInitialize) pbTrackImage).BeginInit();
            gbButtons.SuspendLayout();
            gbQuickSettings.SuspendLayout();
            SuspendLayout();
            // gbLogin
            gbLogin.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            gbLogin.Controls.Add(btNewLastSharp);
            gbLogin.Controls.Add(btConnect);
            gbLogin.Controls.Add(lblPassword);
            gbLogin.Controls.Add(password);
            gbLogin.Controls.Add(lblUsername);
            gbLogin.Controls.Add(username);
            gbLogin.Location = new Point(7, 1);
            gbLogin.Name = "gbLogin";
            gbLogin.Size = new Size(500, 49);
            gbLogin.TabIndex = 0;
            gbLogin.TabStop = false;
            gbLogin.Text = "Login";
            // btNewLastSharp
            btNewLastSharp.ContextMenuStrip = cmNewLastSharp;
            btNewLastSharp.Image = global::LastSharp.Properties.Resources.Add;
            btNewLastSharp.Location = new Point(11, 15);
            btNewLastSharp.Name = "btNewLastSharp";
            btNewLastSharp.Size = new Size(32, 23);
            btNewLastSharp.TabIndex = 4;
            btNewLastSharp.UseVisualStyleBackColor = true;
            btNewLastSharp.Click += new EventHandler(btNewLastSharp_Click);
            // cmNewLastSharp
            cmNewLastSharp.Items.AddRange(new ToolStripItem[] {miNewLastSharp});
            cmNewLastSharp.Name = "cmNewLastSharp";
            cmNewLastSharp.Size = new Size(214, 48);
            // miNewLastSharp
            miNewLastSharp.DropDownItems.AddRange(new ToolStripItem[] {miNewSettingsFile, txtSettingsName, toolStripSeparator3});
            miNewLastSharp.Font = new Font("Segoe UI", 9F, FontStyle.Bold, GraphicsUnit.Point, 0);
            miNewLastSharp.Name = "miNewLastSharp";
            miNewLastSharp.Size = new Size(213, 22);
            miNewLastSharp.Text = "Neues LastSharp-Fenster";
            // miNewSettingsFile
            miNewSettingsFile.Name = "miNewSettingsFile";
            miNewSettingsFile.Size = new Size(200, 22);
            miNewSettingsFile.Text = "Neue Einstellungsdatei";
            miNewSettingsFile.Click += new EventHandler(SettingsFileClicked);
            // txtSettingsName
            txtSettingsName.MaxLength = 50;
            txtSettingsName.Name = "txtSettingsName";
            txtSettingsName.Size = new Size(120, 23);
            txtSettingsName.Text = "Namen eingeben...";
            txtSettingsName.KeyDown += new KeyEventHandler(txtSettingsName_KeyDown);
            // toolStripSeparator3
            toolStripSeparator3.Name = "toolStripSeparator3";
            toolStripSeparator3.Size = new Size(197, 6);
            // btConnect
            btConnect.Location = new Point(410, 13);
            btConnect.Name = "btConnect";
            btConnect.Size = new Size(81, 26);
            btConnect.TabIndex = 2;
            btConnect.Text = "Verbinden";
            btConnect.UseVisualStyleBackColor = true;
            btConnect.Click += new EventHandler(btConnect_Click);
            // lblPassword
            lblPassword.AutoSize = true;
            lblPassword.Location = new Point(229, 20);
            lblPassword.Name = "lblPassword";
            lblPassword.Size = new Size(50, 13);
            lblPassword.TabIndex = 3;
            lblPassword.Text = "Passwort";
            // password
            password.Location = new Point(288, 17);
            password.Name = "password";
            password.Size = new Size(110, 20);
            password.TabIndex = 1;
            password.UseSystemPasswordChar = true;
            password.TextChanged += new EventHandler(password_TextChanged);
            password.KeyDown += new KeyEventHandler(password_KeyDown);
            // lblUsername
            lblUsername.AutoSize = true;
            lblUsername.Location = new Point(49, 20);
            lblUsername.Name = "lblUsername";
            lblUsername.Size = new Size(55, 13);
            lblUsername.TabIndex = 1;
            lblUsername.Text = "Username";
            // username
            username.Location = new Point(108, 17);
            username.Name = "username";
            username.Size = new Size(110, 20);
            username.TabIndex = 0;
            username.TextChanged += new EventHandler(username_TextChanged);
            username.KeyDown += new KeyEventHandler(password_KeyDown);
            // gbTuneIn
            gbTuneIn.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            gbTuneIn.Controls.Add(cbbPlaylists);
            gbTuneIn.Controls.Add(tracks);
            gbTuneIn.Controls.Add(cbbTuneIn);
            gbTuneIn.Controls.Add(lblPLNum);
            gbTuneIn.Controls.Add(pbPlaylistProgress);
            gbTuneIn.Controls.Add(btTuneIn);
            gbTuneIn.Controls.Add(station);
            gbTuneIn.Enabled = false;
            gbTuneIn.Location = new Point(460, 62);
            gbTuneIn.Name = "gbTuneIn";
            gbTuneIn.Size = new Size(353, 390);
            gbTuneIn.TabIndex = 1;
            gbTuneIn.TabStop = false;
            gbTuneIn.Text = "Tune In";
            // cbbPlaylists
            cbbPlaylists.DropDownStyle = ComboBoxStyle.DropDownList;
            cbbPlaylists.FormattingEnabled = true;
            cbbPlaylists.Location = new Point(148, 20);
            cbbPlaylists.Name = "cbbPlaylists";
            cbbPlaylists.Size = new Size(155, 21);
            cbbPlaylists.TabIndex = 12;
            cbbPlaylists.Visible = false;
            // tracks
            tracks.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            tracks.CheckBoxes = true;
            tracks.Columns.AddRange(new ColumnHeader[] {column1});
            tracks.ContextMenuStrip = cmTrackOptions;
            tracks.HeaderStyle = ColumnHeaderStyle.None;
            tracks.Location = new Point(15, 47);
            tracks.MultiSelect = false;
            tracks.Name = "tracks";
            tracks.Size = new Size(327, 307);
            tracks.TabIndex = 11;
            tracks.UseCompatibleStateImageBehavior = false;
            tracks.View = View.Details;
            tracks.DoubleClick += new EventHandler(tracks_DoubleClick);
            tracks.ItemCheck += new ItemCheckEventHandler(tracks_ItemCheck);
            // column1
            column1.Text = "";
            column1.Width = 320;
            // cmTrackOptions
            cmTrackOptions.Items.AddRange(new ToolStripItem[] {tsiShowDetails, tsiDownload, tsiPlayOnly, toolStripSeparator1, tsiSelectAll, tsiDeselectAll, toolStripSeparator2, tsiLove, tsiBan});
            cmTrackOptions.Name = "TrackOptions";
            cmTrackOptions.Size = new Size(259, 170);
            cmTrackOptions.Opening += new CancelEventHandler(TrackOptions_Opening);
            // tsiShowDetails
            tsiShowDetails.Font = new Font("Tahoma", 8.25F, FontStyle.Bold, GraphicsUnit.Point, 0);
            tsiShowDetails.Name = "tsiShowDetails";
            tsiShowDetails.Size = new Size(258, 22);
            tsiShowDetails.Text = "Details anzeigen";
            tsiShowDetails.TextAlign = ContentAlignment.MiddleLeft;
            tsiShowDetails.Click += new EventHandler(liShowDetails_Click);
            // tsiDownload
            tsiDownload.Name = "tsiDownload";
            tsiDownload.Size = new Size(258, 22);
            tsiDownload.Text = "Downloaden";
            tsiDownload.Click += new EventHandler(liDownload_Click);
            // tsiPlayOnly
            tsiPlayOnly.Name = "tsiPlayOnly";
            tsiPlayOnly.Size = new Size(258, 22);
            tsiPlayOnly.Text = "Nur abspielen (streamen)";
            tsiPlayOnly.Click += new EventHandler(liPlayOnly_Click);
            // toolStripSeparator1
            toolStripSeparator1.Name = "toolStripSeparator1";
            toolStripSeparator1.Size = new Size(255, 6);
            // tsiSelectAll
            tsiSelectAll.Name = "tsiSelectAll";
            tsiSelectAll.Size = new Size(258, 22);
            tsiSelectAll.Text = "Alle (noch verfügbaren) auswählen";
            tsiSelectAll.Click += new EventHandler(liSelectAll_Click);
            // tsiDeselectAll
            tsiDeselectAll.Name = "tsiDeselectAll";
            tsiDeselectAll.Size = new Size(258, 22);
            tsiDeselectAll.Text = "Gesamte Auswahl aufheben";
            tsiDeselectAll.Click += new EventHandler(liDeselectAll_Click);
            // toolStripSeparator2
            toolStripSeparator2.Name = "toolStripSeparator2";
            toolStripSeparator2.Size = new Size(255, 6);
            // tsiLove
            tsiLove.Name = "tsiLove";
            tsiLove.Size = new Size(258, 22);
            tsiLove.Text = "Zu Lieblingsliedern hinzufügen";
            tsiLove.Click += new EventHandler(zuLieblingsliedernHinzufügenToolStripMenuItem_Click);
            // tsiBan
            tsiBan.Name = "tsiBan";
            tsiBan.Size = new Size(258, 22);
            tsiBan.Text = "Titel bannen";
            tsiBan.Click += new EventHandler(titelBannenToolStripMenuItem_Click);
            // cbbTuneIn
            cbbTuneIn.DropDownStyle = ComboBoxStyle.DropDownList;
            cbbTuneIn.Font = new Font("Microsoft Sans Serif", 6.75F, FontStyle.Regular, GraphicsUnit.Point, 0);
            cbbTuneIn.FormattingEnabled = true;
            cbbTuneIn.Items.AddRange(new object[] {"Tag", "Ähnliche Künstler", "Meine Playlist", "Meine Playlist (direkt)", "Meine Nachbarn", "Meine Musikbibliothek", "Meine Empfehlungen", "Meine Tags", "Meine Lieblingslieder"});
            cbbTuneIn.Location = new Point(15, 21);
            cbbTuneIn.Name = "cbbTuneIn";
            cbbTuneIn.Size = new Size(127, 20);
            cbbTuneIn.TabIndex = 3;
            cbbTuneIn.SelectedIndexChanged += new EventHandler(cbbTuneIn_SelectedIndexChanged);
            // lblPLNum
            lblPLNum.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            lblPLNum.AutoSize = true;
            lblPLNum.Font = new Font("Microsoft Sans Serif", 6.75F, FontStyle.Regular, GraphicsUnit.Point, 0);
            lblPLNum.Location = new Point(322, 365);
            lblPLNum.Name = "lblPLNum";
            lblPLNum.Size = new Size(10, 12);
            lblPLNum.TabIndex = 5;
            lblPLNum.Text = "0";
            lblPLNum.TextAlign = ContentAlignment.MiddleCenter;
            // pbPlaylistProgress
            pbPlaylistProgress.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            pbPlaylistProgress.Location = new Point(26, 366);
            pbPlaylistProgress.Name = "pbPlaylistProgress";
            pbPlaylistProgress.Size = new Size(290, 10);
            pbPlaylistProgress.Style = ProgressBarStyle.Continuous;
            pbPlaylistProgress.TabIndex = 4;
            // btTuneIn
            btTuneIn.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btTuneIn.Location = new Point(309, 15);
            btTuneIn.Name = "btTuneIn";
            btTuneIn.Size = new Size(33, 28);
            btTuneIn.TabIndex = 5;
            btTuneIn.Text = "Los";
            btTuneIn.UseVisualStyleBackColor = true;
            btTuneIn.Click += new EventHandler(btTuneIn_Click);
            // station
            station.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            station.Location = new Point(148, 21);
            station.Name = "station";
            station.Size = new Size(155, 20);
            station.TabIndex = 4;
            station.TextChanged += new EventHandler(station_TextChanged);
            station.KeyDown += new KeyEventHandler(station_KeyDown);
            // gbCurrent
            gbCurrent.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
            gbCurrent.Controls.Add(lbLastLoaded);
            gbCurrent.Controls.Add(lblLastDownloaded);
            gbCurrent.Controls.Add(lblPercent);
            gbCurrent.Controls.Add(pbDownload);
            gbCurrent.Controls.Add(btDownload);
            gbCurrent.Controls.Add(pbTrackImage);
            gbCurrent.Controls.Add(lblTrackArtist);
            gbCurrent.Controls.Add(lblTrackTitle);
            gbCurrent.Location = new Point(7, 62);
            gbCurrent.Name = "gbCurrent";
            gbCurrent.Size = new Size(437, 255);
            gbCurrent.TabIndex = 2;
            gbCurrent.TabStop = false;
            gbCurrent.Text = "Aktueller Titel";
            // lbLastLoaded
            lbLastLoaded.BackColor = SystemColors.Control;
            lbLastLoaded.BorderStyle = BorderStyle.None;
            lbLastLoaded.ContextMenuStrip = cmLastLoaded;
            lbLastLoaded.Font = new Font("Microsoft Sans Serif", 6.75F, FontStyle.Regular, GraphicsUnit.Point, 0);
            lbLastLoaded.FormattingEnabled = true;
            lbLastLoaded.ItemHeight = 12;
            lbLastLoaded.Items.AddRange(new object[] {"---"});
            lbLastLoaded.Location = new Point(169, 88);
            lbLastLoaded.Name = "lbLastLoaded";
            lbLastLoaded.Size = new Size(249, 144);
            lbLastLoaded.TabIndex = 10;
            lbLastLoaded.MouseDown += new MouseEventHandler(lbLastLoaded_MouseDown);
            // cmLastLoaded
            cmLastLoaded.Items.AddRange(new ToolStripItem[] {tsiPlay, tsiOpenFolder});
            cmLastLoaded.Name = "cmLastLoaded";
            cmLastLoaded.Size = new Size(159, 48);
            cmLastLoaded.Opening += new CancelEventHandler(cmLastLoaded_Opening);
            // tsiPlay
            tsiPlay.Name = "tsiPlay";
            tsiPlay.Size = new Size(158, 22);
            tsiPlay.Text = "Wiedergabe...";
            tsiPlay.Click += new EventHandler(tsiPlay_Click);
            // tsiOpenFolder
            tsiOpenFolder.Name = "tsiOpenFolder";
            tsiOpenFolder.Size = new Size(158, 22);
            tsiOpenFolder.Text = "Ordner öffnen...";
            tsiOpenFolder.Click += new EventHandler(tsiOpenFolder_Click);
            // lblLastDownloaded
            lblLastDownloaded.AutoSize = true;
            lblLastDownloaded.Font = new Font("Microsoft Sans Serif", 6.75F, FontStyle.Bold, GraphicsUnit.Point, 0);
            lblLastDownloaded.Location = new Point(156, 73);
            lblLastDownloaded.Name = "lblLastDownloaded";
            lblLastDownloaded.Size = new Size(87, 12);
            lblLastDownloaded.TabIndex = 9;
            lblLastDownloaded.Text = "Zuletzt geladen:";
            // lblPercent
            lblPercent.AutoSize = true;
            lblPercent.Font = new Font("Microsoft Sans Serif", 6F, FontStyle.Regular, GraphicsUnit.Point, 0);
            lblPercent.Location = new Point(117, 234);
            lblPercent.Name = "lblPercent";
            lblPercent.Size = new Size(18, 9);
            lblPercent.TabIndex = 7;
            lblPercent.Text = "0 %";
            // pbDownload
            pbDownload.Location = new Point(15, 232);
            pbDownload.Name = "pbDownload";
            pbDownload.Size = new Size(96, 11);
            pbDownload.Style = ProgressBarStyle.Continuous;
            pbDownload.TabIndex = 4;
            // btDownload
            btDownload.Enabled = false;
            btDownload.ImageAlign = ContentAlignment.MiddleLeft;
            btDownload.ImageIndex = 0;
            btDownload.ImageList = ButtonList;
            btDownload.Location = new Point(14, 201);
            btDownload.Name = "btDownload";
            btDownload.Padding = new Padding(10, 0, 0, 0);
            btDownload.Size = new Size(126, 28);
            btDownload.TabIndex = 6;
            btDownload.Text = "Download";
            btDownload.UseVisualStyleBackColor = true;
            btDownload.Click += new EventHandler(btDownload_Click);
            // ButtonList
            ButtonList.ImageStream = (ImageListStreamer) resources.GetObject("ButtonList.ImageStream");
            ButtonList.TransparentColor = Color.Transparent;
            ButtonList.Images.SetKeyName(0, "Download.png");
            ButtonList.Images.SetKeyName(1, "StopDownload.png");
            // pbTrackImage
            pbTrackImage.BorderStyle = BorderStyle.FixedSingle;
            pbTrackImage.Image = (Image) resources.GetObject("pbTrackImage.Image");
            pbTrackImage.InitialImage = (Image) resources.GetObject("pbTrackImage.InitialImage");
            pbTrackImage.Location = new Point(15, 73);
            pbTrackImage.Name = "pbTrackImage";
            pbTrackImage.Size = new Size(125, 125);
            pbTrackImage.SizeMode = PictureBoxSizeMode.Zoom;
            pbTrackImage.TabIndex = 2;
            pbTrackImage.TabStop = false;
            // lblTrackArtist
            lblTrackArtist.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            lblTrackArtist.AutoSize = true;
            lblTrackArtist.Location = new Point(12, 46);
            lblTrackArtist.Name = "lblTrackArtist";
            lblTrackArtist.Size = new Size(42, 13);
            lblTrackArtist.TabIndex = 1;
            lblTrackArtist.Text = "so far...";
            lblTrackArtist.UseMnemonic = false;
            // lblTrackTitle
            lblTrackTitle.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            lblTrackTitle.AutoSize = true;
            lblTrackTitle.Font = new Font("Arial", 11.25F, FontStyle.Bold, GraphicsUnit.Point, 0);
            lblTrackTitle.Location = new Point(11, 28);
            lblTrackTitle.Name = "lblTrackTitle";
            lblTrackTitle.Size = new Size(161, 18);
            lblTrackTitle.TabIndex = 0;
            lblTrackTitle.Text = "Kein Titel ausgewählt";
            lblTrackTitle.UseMnemonic = false;
            // btAudioPlayer
            btAudioPlayer.Enabled = false;
            btAudioPlayer.Image = (Image) resources.GetObject("btAudioPlayer.Image");
            btAudioPlayer.ImageAlign = ContentAlignment.MiddleLeft;
            btAudioPlayer.Location = new Point(15, 12);
            btAudioPlayer.Name = "btAudioPlayer";
            btAudioPlayer.Padding = new Padding(10, 0, 15, 0);
            btAudioPlayer.Size = new Size(86, 28);
            btAudioPlayer.TabIndex = 11;
            btAudioPlayer.Text = "Audio";
            btAudioPlayer.TextAlign = ContentAlignment.MiddleRight;
            btAudioPlayer.UseVisualStyleBackColor = true;
            btAudioPlayer.Click += new EventHandler(btAudioPlayer_Click);
            // gbButtons
            gbButtons.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            gbButtons.Controls.Add(btAudioPlayer);
            gbButtons.Controls.Add(btAbout);
            gbButtons.Controls.Add(btQuit);
            gbButtons.Location = new Point(513, 1);
            gbButtons.Name = "gbButtons";
            gbButtons.Size = new Size(300, 48);
            gbButtons.TabIndex = 4;
            gbButtons.TabStop = false;
            // btAbout
            btAbout.BackgroundImageLayout = ImageLayout.None;
            btAbout.Image = (Image) resources.GetObject("btAbout.Image");
            btAbout.ImageAlign = ContentAlignment.MiddleLeft;
            btAbout.Location = new Point(107, 12);
            btAbout.Name = "btAbout";
            btAbout.Padding = new Padding(10, 0, 12, 0);
            btAbout.Size = new Size(86, 28);
            btAbout.TabIndex = 1;
            btAbout.Text = "About";
            btAbout.TextAlign = ContentAlignment.MiddleRight;
            btAbout.UseVisualStyleBackColor = true;
            btAbout.Click += new EventHandler(btAbout_Click);
            // btQuit
            btQuit.Image = (Image) resources.GetObject("btQuit.Image");
            btQuit.Location = new Point(199, 12);
            btQuit.Name = "btQuit";
            btQuit.Size = new Size(86, 28);
            btQuit.TabIndex = 0;
            btQuit.TextAlign = ContentAlignment.MiddleRight;
            btQuit.UseVisualStyleBackColor = true;
            btQuit.Click += new EventHandler(btQuit_Click);
            // niLastSharp
            niLastSharp.BalloonTipText = "asasas";
            niLastSharp.Icon = (Icon) resources.GetObject("niLastSharp.Icon");
            niLastSharp.Text = "LastSharp";
            niLastSharp.MouseDoubleClick += new MouseEventHandler(niLastSharp_MouseDoubleClick);
            // comboBox1
            comboBox1.DropDownStyle = ComboBoxStyle.DropDownList;
            comboBox1.Enabled = false;
            comboBox1.Font = new Font("Microsoft Sans Serif", 6.75F, FontStyle.Regular, GraphicsUnit.Point, 0);
            comboBox1.FormattingEnabled = true;
            comboBox1.Items.AddRange(new object[] {"Interpret", "Album", "Komplexer Filter"});
            comboBox1.Location = new Point(145, 42);
            comboBox1.Name = "comboBox1";
            comboBox1.Size = new Size(91, 20);
            comboBox1.TabIndex = 12;
            // comboBox2
            comboBox2.DropDownStyle = ComboBoxStyle.DropDownList;
            comboBox2.Enabled = false;
            comboBox2.Font = new Font("Microsoft Sans Serif", 6.75F, FontStyle.Regular, GraphicsUnit.Point, 0);
            comboBox2.FormattingEnabled = true;
            comboBox2.Items.AddRange(new object[] {"Interpret", "Album", "Komplexer Filter"});
            comboBox2.Location = new Point(145, 42);
            comboBox2.Name = "comboBox2";
            comboBox2.Size = new Size(91, 20);
            comboBox2.TabIndex = 12;
            // cbAuto
            cbAuto.AutoSize = true;
            cbAuto.Location = new Point(12, 23);
            cbAuto.Name = "cbAuto";
            cbAuto.Size = new Size(204, 17);
            cbAuto.TabIndex = 20;
            cbAuto.Text = "Automatisch mit Downloads fortfahren";
            cbAuto.UseVisualStyleBackColor = true;
            cbAuto.CheckedChanged += new EventHandler(cbAuto_CheckedChanged);
            // cbPlayAfterDownload
            cbPlayAfterDownload.AutoSize = true;
            cbPlayAfterDownload.Location = new Point(12, 78);
            cbPlayAfterDownload.Name = "cbPlayAfterDownload";
            cbPlayAfterDownload.Size = new Size(208, 17);
            cbPlayAfterDownload.TabIndex = 24;
            cbPlayAfterDownload.Text = "Tracks nach dem Download abspielen";
            cbPlayAfterDownload.UseVisualStyleBackColor = true;
            cbPlayAfterDownload.CheckedChanged += new EventHandler(cbPlayAfterDownload_CheckedChanged);
            // cbScrobble
            cbScrobble.AutoSize = true;
            cbScrobble.Location = new Point(12, 101);
            cbScrobble.Name = "cbScrobble";
            cbScrobble.Size = new Size(123, 17);
            cbScrobble.TabIndex = 25;
            cbScrobble.Text = "Scrobbeln aktivieren";
            cbScrobble.UseVisualStyleBackColor = true;
            cbScrobble.CheckedChanged += new EventHandler(cbScrobble_CheckedChanged);
            // btFurther
            btFurther.Location = new Point(239, 93);
            btFurther.Name = "btFurther";
            btFurther.Size = new Size(179, 24);
            btFurther.TabIndex = 26;
            btFurther.Text = "Erweiterte Einstellungen...";
            btFurther.UseVisualStyleBackColor = true;
            btFurther.Click += new EventHandler(btFurther_Click);
            // cbFilter
            cbFilter.AutoSize = true;
            cbFilter.Enabled = false;
            cbFilter.Location = new Point(33, 46);
            cbFilter.Name = "cbFilter";
            cbFilter.Size = new Size(107, 17);
            cbFilter.TabIndex = 27;
            cbFilter.Text = "Filter verwenden:";
            cbFilter.UseVisualStyleBackColor = true;
            cbFilter.CheckedChanged += new EventHandler(cbFilter_CheckedChanged);
            // cbbFilter
            cbbFilter.DropDownStyle = ComboBoxStyle.DropDownList;
            cbbFilter.Enabled = false;
            cbbFilter.Font = new Font("Microsoft Sans Serif", 6.75F, FontStyle.Regular, GraphicsUnit.Point, 0);
            cbbFilter.FormattingEnabled = true;
            cbbFilter.Items.AddRange(new object[] {"Interpret", "Album", "Komplexer Filter", "LastSharp-Filterdatei"});
            cbbFilter.Location = new Point(142, 44);
            cbbFilter.Name = "cbbFilter";
            cbbFilter.Size = new Size(91, 20);
            cbbFilter.TabIndex = 28;
            cbbFilter.SelectedIndexChanged += new EventHandler(cbbFilter_SelectedIndexChanged);
            // txtFilter
            txtFilter.Enabled = false;
            txtFilter.Location = new Point(239, 44);
            txtFilter.Name = "txtFilter";
            txtFilter.Size = new Size(164, 20);
            txtFilter.TabIndex = 29;
            txtFilter.TextChanged += new EventHandler(txtFilter_TextChanged);
            // gbQuickSettings
            gbQuickSettings.Controls.Add(cbReloadPlaylist);
            gbQuickSettings.Controls.Add(btReloadFilterFile);
            gbQuickSettings.Controls.Add(cbbFilterFile);
            gbQuickSettings.Controls.Add(txtFilter);
            gbQuickSettings.Controls.Add(cbbFilter);
            gbQuickSettings.Controls.Add(cbFilter);
            gbQuickSettings.Controls.Add(btFurther);
            gbQuickSettings.Controls.Add(cbScrobble);
            gbQuickSettings.Controls.Add(cbPlayAfterDownload);
            gbQuickSettings.Controls.Add(cbAuto);
            gbQuickSettings.Location = new Point(7, 323);
            gbQuickSettings.Name = "gbQuickSettings";
            gbQuickSettings.Size = new Size(436, 128);
            gbQuickSettings.TabIndex = 5;
            gbQuickSettings.TabStop = false;
            gbQuickSettings.Text = "Schnelleinstellungen";
            // cbReloadPlaylist
            cbReloadPlaylist.AutoSize = true;
            cbReloadPlaylist.Enabled = false;
            cbReloadPlaylist.Location = new Point(222, 23);
            cbReloadPlaylist.Name = "cbReloadPlaylist";
            cbReloadPlaylist.Size = new Size(168, 17);
            cbReloadPlaylist.TabIndex = 32;
            cbReloadPlaylist.Text = "Playlist automatisch neu laden";
            cbReloadPlaylist.UseVisualStyleBackColor = true;
            cbReloadPlaylist.CheckedChanged += new EventHandler(cbReloadPlaylist_CheckedChanged);
            // btReloadFilterFile
            btReloadFilterFile.Font = new Font("Microsoft Sans Serif", 6.75F, FontStyle.Regular, GraphicsUnit.Point, 0);
            btReloadFilterFile.Location = new Point(351, 42);
            btReloadFilterFile.Name = "btReloadFilterFile";
            btReloadFilterFile.Size = new Size(67, 23);
            btReloadFilterFile.TabIndex = 31;
            btReloadFilterFile.Text = "Neu laden";
            btReloadFilterFile.UseVisualStyleBackColor = true;
            btReloadFilterFile.Visible = false;
            btReloadFilterFile.Click += new EventHandler(btReloadFilterFile_Click);
            // cbbFilterFile
            cbbFilterFile.DropDownStyle = ComboBoxStyle.DropDownList;
            cbbFilterFile.Font = new Font("Microsoft Sans Serif", 6.75F, FontStyle.Regular, GraphicsUnit.Point, 0);
            cbbFilterFile.FormattingEnabled = true;
            cbbFilterFile.Location = new Point(239, 44);
            cbbFilterFile.Name = "cbbFilterFile";
            cbbFilterFile.Size = new Size(106, 20);
            cbbFilterFile.TabIndex = 30;
            cbbFilterFile.Visible = false;
            cbbFilterFile.SelectedIndexChanged += new EventHandler(cbbFilter_SelectedIndexChanged);
            // ttFilterInfo
            ttFilterInfo.AutoPopDelay = 5000;
            ttFilterInfo.InitialDelay = 10;
            ttFilterInfo.ReshowDelay = 100;
            ttFilterInfo.UseAnimation = false;
            ttFilterInfo.UseFading = false;
            // LastSharpForm
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(826, 465);
            Controls.Add(gbQuickSettings);
            Controls.Add(gbButtons);
            Controls.Add(gbCurrent);
            Controls.Add(gbTuneIn);
            Controls.Add(gbLogin);
            FormBorderStyle = FormBorderStyle.Fixed3D;
            Icon = (Icon) resources.GetObject("$this.Icon");
            MaximizeBox = false;
            MinimumSize = new Size(836, 495);
            Name = "LastSharpForm";
            Text = "LastSharp";
            Load += new EventHandler(LastSharpForm_Load);
            FormClosing += new FormClosingEventHandler(LastSharpForm_FormClosing);
            Resize += new EventHandler(LastSharpForm_Resize);
            gbLogin.ResumeLayout(false);
            gbLogin.PerformLayout();
            cmNewLastSharp.ResumeLayout(false);
            gbTuneIn.ResumeLayout(false);
            gbTuneIn.PerformLayout();
            cmTrackOptions.ResumeLayout(false);
            gbCurrent.ResumeLayout(false);
            gbCurrent.PerformLayout();
            cmLastLoaded.ResumeLayout(false);
            ((ISupportInitialize) pbTrackImage).EndInit();
            gbButtons.ResumeLayout(false);
            gbQuickSettings.ResumeLayout(false);
            gbQuickSettings.PerformLayout();
            ResumeLayout(false);
        }

        public LastSharpForm() {
            // InitializeComponent must run first, because the column width set below reads the
            // tracks control.
            InitializeComponent();

            // The Last.fm API credentials go into LastAPI's static fields, where InitLastFMRadio
            // later reads the key.
            LastAPI.apiKey = "YOUR_LASTFM_API_KEY";
            LastAPI.apiSecret = "YOUR_LASTFM_API_SECRET";

            // One connection object serves both the shared Utilities helpers and the Last.fm
            // clients created at login.
            LastUtility.Static.Utilities.ConnectionSettings = ConnectionSettings = new LastSharpConnection();
            LastFMHelper = new LastSharpLastFMHelper();

            // The single column fills the list's client width minus the width of a vertical
            // scrollbar.
            tracks.Columns[0].Width = tracks.ClientSize.Width - SystemInformation.VerticalScrollBarWidth;

            // These paths end in a slash because later code appends names to them directly, e.g.
            // StartupDirectory + "filters/".
            GlobalSettings.StartupDirectory = Application.StartupPath + "/";
            GlobalSettings.MusicDirectory = GlobalSettings.StartupDirectory + "music/";

            MP3Library.Path = GlobalSettings.StartupDirectory + ".lib/";

            // Settings load after the directories are set and before RadioAPI is read just below.
            GlobalSettings.LoadSettings();

            UseLastFMRadioAPI = GlobalSettings.RadioAPI;

            Log.LogFilePath = GlobalSettings.StartupDirectory;
            Log.LogFileName = "lastsharp.log";
        }

        /// <summary>
        /// Applies translations, restores the controls from GlobalSettings, prepares the audio
        /// player, starts the update check on a background thread, and fills the filter-file and
        /// settings-file lists.
        /// </summary>
        private void LastSharpForm_Load(object sender, EventArgs e) {
            // Set language of GUI
            LanguageManager.Init();

            LanguageManager.L(btConnect);
            LanguageManager.L(lblPassword);
            LanguageManager.L(btTuneIn);
            LanguageManager.L(cbbTuneIn);
            LanguageManager.L(gbQuickSettings);
            LanguageManager.L(cbAuto);
            LanguageManager.L(cbFilter);
            LanguageManager.L(cbScrobble);
            LanguageManager.L(cbbFilter);
            LanguageManager.L(cbPlayAfterDownload);
            LanguageManager.L(cbReloadPlaylist);
            LanguageManager.L(btFurther);
            LanguageManager.L(gbCurrent);
            LanguageManager.L(lblTrackTitle);
            LanguageManager.L(lblLastDownloaded);
            LanguageManager.L(btDownload);
            LanguageManager.L(cmTrackOptions);
            miNewLastSharp.Text = LanguageManager.M("Neues LastSharp-Fenster");
            miNewSettingsFile.Text = LanguageManager.M("Neue Einstellungsdatei");
            txtSettingsName.Text = LanguageManager.M("Namen eingeben...");

            ttFilterInfo.ToolTipIcon = ToolTipIcon.Info;
            ttFilterInfo.ToolTipTitle = LanguageManager.M("Präfixe für Filter (pre:value)");
            ttFilterInfo.SetToolTip(txtFilter, LanguageManager.M("FilterTooltip"));

            LanguageManager.L(btReloadFilterFile);

            // Set controls to last state
            username.Text = GlobalSettings.Username;
            password.Text = GlobalSettings.Password;
            station.Text = GlobalSettings.Station;
            // Setting the index raises cbbTuneIn_SelectedIndexChanged, which writes the same value
            // back and adjusts the station box and the playlist picker.
            cbbTuneIn.SelectedIndex = (int) GlobalSettings.TuneInSetting;
            // The assignment inside the condition checks the box whenever a filter type is stored.
            // FilterSettings.OFF leaves it unchecked and shows the first filter type.
            if (cbFilter.Checked = GlobalSettings.FilterSetting != FilterSettings.OFF)
                cbbFilter.SelectedIndex = (int) GlobalSettings.FilterSetting;
            else
                cbbFilter.SelectedIndex = 0;
            txtFilter.Text = GlobalSettings.FilterString;

            // These assignments raise the CheckedChanged handlers, which write the values back to
            // GlobalSettings; cbAuto's handler also enables or disables the filter controls.
            cbAuto.Checked = GlobalSettings.ContinueDownloading;
            cbReloadPlaylist.Checked = GlobalSettings.ReloadPlaylist;
            cbPlayAfterDownload.Checked = GlobalSettings.PlayAfterDownload;
            cbScrobble.Checked = GlobalSettings.ScrobbleAfterPlay;

            // Showing and then hiding the player creates its window before Align and LoadPlaylist
            // run, without leaving it on screen. Under Mono no player is built and the new-window
            // button is disabled.
            if (!GlobalSettings.Mono) {
                AudioPlayer = new AudioPlayer();
                AudioPlayer.Show();
                AudioPlayer.Hide();
                AudioPlayer.Align(this);
                AudioPlayer.LoadPlaylist();
                AudioPlayer.TopMost = GlobalSettings.AudioPlayerInFront;
            } else {
                btNewLastSharp.Enabled = false;
            }

            Text = "LastSharp " + GlobalSettings.LastSharpVersion + " " + GlobalSettings.LastSharpAdditional;

            // The update check runs off the UI thread, so a slow request does not hold up the
            // window.
            new Thread(() => CheckUpdate()).Start();

            LoadFilterFiles();
            LoadSettingsFiles();
        }

        /// <summary>
        /// Compares the remote version with this build by removing the dots and comparing the
        /// numbers. A current 1.2 is padded to 1.2.0, giving 120, so a remote 1.2.1 (121) counts as
        /// newer.
        /// </summary>
        private void CheckUpdate() {
            if (!GlobalSettings.CheckForUpdate)
                return;

            var url = "http://updates.example/vls.htm";
            var result = Utilities.ExecuteURI(url, false);
            var current = GlobalSettings.LastSharpVersion;

            // A three-character version such as 1.2 gets .0 appended, so it has the same digit
            // count as three-part versions.
            if (current.Length == 3)
                current += ".0";

            var new_version = false;
            try {
                var result_n = Convert.ToInt32(result.Replace(".", ""));
                var current_n = Convert.ToInt32(current.Replace(".", ""));
                new_version = current_n < result_n;
            } catch {
                // A response that does not convert to a number ends the check silently.
                return;
            }
            

            if (new_version && DialogResult.Yes == MessageBox.Show(LanguageManager.M("Es ist eine neue Version von LastSharp verfügbar! Download-Seite öffnen?") + " (Version " + result + ")", "Update",
                                                                   MessageBoxButtons.YesNo, MessageBoxIcon.Information)) {
                // Answering Yes opens the download page with the shell's default handler; errors
                // on start are logged.
                try {
                    new Process {
                        StartInfo = {
                            FileName = "http://updates.example/lastsharp",
                            UseShellExecute = true
                        }
                    }.Start();
                } catch (Exception ex) {
                    Log.DumpException("LastSharpForm.CheckUpdate", ex);
                }
            }
        }

        /// <md>
        /// * @name: ShowDownloadProgress
        /// * @access: public
        /// * @param: int percentage
        /// * @return: void
        /// 
        /// ``` c#
        /// public void ShowDownloadProgress(int percentage)
        /// ```
        /// 
        /// Displays the download progress
        /// 
        /// </md>
        public void ShowDownloadProgress(int percentage) {
            // Called from the download's progress event, so the update is marshalled onto the UI
            // thread. Errors from Invoke, for instance once the window's handle is gone, are
            // ignored.
            try {
                Invoke(new MethodInvoker(() => {
                    pbDownload.Value = percentage;
                    lblPercent.Text = percentage + " %";
                }));
            } catch {}
        }

        /// <summary>
        /// Decides whether a track URI goes through Resolver with the session cookie. With
        /// ResolveMP3 off, a URI containing anon is resolved and any other is returned as is. With
        /// it on, a URI containing preview is returned as is and everything else is resolved.
        /// </summary>
        public String ResolveURI(String uri) {
            if (uri.Contains("anon") && !GlobalSettings.ResolveMP3)
                return Resolver.ResolveURI(uri, GlobalSettings.LastFMClientVersionString, "Session=" + GlobalSettings.LastFM.Session);

            if (!GlobalSettings.ResolveMP3 || uri.Contains("preview"))
                return uri;

            return Resolver.ResolveURI(uri, GlobalSettings.LastFMClientVersionString, "Session=" + GlobalSettings.LastFM.Session);
        }

        /// <md>
        /// * @name: ShowPlaylistDownloadProgress
        /// * @access: public
        /// * @param: int percentage, int count
        /// * @return: void
        /// 
        /// ``` c#
        /// public void ShowPlaylistDownloadProgress(int percentage, int count)
        /// ```
        /// 
        /// Displays the download progress
        /// 
        /// </md>
        public void ShowPlaylistDownloadProgress(int percentage, int count) {
            // Overload for the playlist progress event wired in InitLastFMRadio; the count is
            // shown as text.
            ShowPlaylistDownloadProgress(percentage, count.ToString());
        }

        /// <summary>
        /// Sets the playlist progress bar and the counter on the UI thread; errors from Invoke are
        /// ignored.
        /// </summary>
        public void ShowPlaylistDownloadProgress(int percentage, String count) {
            try {
                Invoke(new MethodInvoker(() => {
                    pbPlaylistProgress.Value = percentage;
                    lblPLNum.Text = count;
                }));
            } catch {}
        }

        /// <summary>
        /// Handles a track's download-finished event. It records a successful file, reports errors,
        /// restores the download controls, and decides whether to reload the station or go on with
        /// the next track.
        /// </summary>
        public void DownloadFinished(Boolean success, Boolean canceled, Exception error, IDownloadableTrack t) {
            Downloading = false;
            ThreadSafe.Text(niLastSharp, this, "LastSharp");

            // A missing track is treated as a failed download, so nothing is recorded.
            if (t == null)
                success = false;

            var tr = (Track) t;

            if (success) {
                // LastLoaded appends while lbLastLoaded below inserts at the top. tsiPlay_Click
                // and tsiOpenFolder_Click reverse this order when they map a row back to a track.
                LastLoaded.Add(tr);
                // Tag lookup, ID3 writing, normalising, playback and cover saving run in sequence
                // on their own thread, so continuing to the next track does not wait for them.
                new Thread(() => {
                    tr.LastFMGetInfos();
                    tr.SaveID3();

                    if (GlobalSettings.NormalizeFiles) {
                        tr.Normalize(GlobalSettings.NormalizeParameters);
                    }

                    // With play-after-download on, the track goes to PlayTrack. Otherwise the file
                    // is only queued in the built-in player, which does not exist under Mono.
                    if (GlobalSettings.PlayAfterDownload) {
                        PlayTrack(tr, false);
                    } else if (!GlobalSettings.Mono) AudioPlayer.AddTrack(tr.Path);

                    if (GlobalSettings.SaveCovers) {
                        var err = tr.DownloadCover(GlobalSettings.MusicDirectory, GlobalSettings.CoverFilename);
                        // A result starting with [copy is treated as the path of a file and
                        // deleted; delete errors are only logged.
                        if (err != null && err.Substring(0, 5) == "[copy") {
                            try {
                                File.Delete(err);
                            } catch (Exception ex) {
                                Log.DumpException("DownloadFinished.DeleteCover", ex);
                            }
                        }
                    }
                }).Start();

                if (GlobalSettings.RememberDownloads) {
                    // The library remembers the track, so TrackExists reports it even after the
                    // file leaves the music directory.
                    MP3Library.Add(tr);
                }

                if (GlobalSettings.ScrobbleAfterDownload && GlobalSettings.LastFM != null)
                    GlobalSettings.LastFM.ScrobbleAsync(tr);

                try {
                    // Only recolours rows: the finished track and other files that now exist turn
                    // grey and unchecked, and other check marks stay as they are.
                    MarkTracks(true);
                } catch {}

                if (GlobalSettings.CreateM3UPlaylists)
                    tr.AddToM3U(GlobalSettings.MusicDirectory);

                // The designer's --- placeholder is removed before the first real entry.
                if (lbLastLoaded.Items.Count == 1 && lbLastLoaded.Items[0].ToString() == "---")
                    lbLastLoaded.Items.RemoveAt(0);

                var fsize = new FileInfo(tr.Path).Length;

                // Entries read like [time] Artist - Title (size), newest first.
                lbLastLoaded.Items.Insert(0, "[" + DateTime.Now.ToShortTimeString() + "] " + tr.Artist + " - " + tr.Title + " (" + Utilities.CreateNiceFileSize(fsize) + ")");
            }

            // Cancelled downloads and retune errors are not reported. Other errors become a retune
            // when both auto-continue and playlist reloading are on, so the run recovers by
            // reloading instead of stopping at a message box.
            if (!canceled && error != null && error.Message != "retune") {
                if (!GlobalSettings.ContinueDownloading || !GlobalSettings.ReloadPlaylist) {
                    Log.DumpException("DownloadFinished", error);
                    MessageBox.Show(LanguageManager.M("Der Download wurde abgebrochen") + ": " + error.Message, LanguageManager.M("Fehler"),
                                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                } else
                    error = new Exception("retune");
            }

            // Forcing TuneInEnabled to false first makes the following TuneInToggle flip it to
            // true, so the tune-in controls are always enabled again after a download ends. This
            // holds whatever state the toggle was left in.
            TuneInEnabled = false;
            TuneInToggle();
            // The download button returns to its start state and stays disabled until opDetails
            // shows a track again.
            btDownload.Text = LanguageManager.M("Download");
            btDownload.ImageIndex = 0;
            btDownload.Enabled = false;
            lblPercent.Text = "0 %";
            pbDownload.Value = 0;

            // neu laden
            if (error != null && error.Message == "retune") {
                // A retune error means the playlist must be reloaded. Without auto-continue the
                // user is asked first; with it, the station is reloaded and the next track started
                // on a worker thread. Either way the normal continuation below is skipped.
                if (!GlobalSettings.ContinueDownloading) {
                    if (DialogResult.Yes == MessageBox.Show(LanguageManager.M("Die aktuelle Playlist ist nicht mehr gültig. Soll sie neu geladen werden?"),
                                                            LanguageManager.M("Fehler"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning)) {
                        new Thread(() => {
                            opTuneIn();
                        }).Start();
                    }
                } else {
                    new Thread(() => {
                        opTuneIn();
                        opContinue();
                    }).Start();
                }
                return;
            }

            // Normal continuation needs a clean success; a failed or cancelled download ends the
            // automatic run.
            if (GlobalSettings.ContinueDownloading && success && error == null) {
                new Thread(() => {
                    opContinue();
                }).Start();
            }
        }

        /// <summary>
        /// Uses the built-in player when it works and either streaming is requested or no external
        /// player is fully configured; otherwise the external player is started with the file. For
        /// streaming, a copy of the track with the resolved URI as its location is queued.
        /// </summary>
        private void PlayTrack(ILastFMTrack tr, Boolean streaming) {
            if (AudioPlayer.AudioPlayerWorking) {
                if (streaming || !GlobalSettings.UseExternPlayer || GlobalSettings.ExternPlayerFile == "" || GlobalSettings.ExternPlayerCallString == "") {
                    if (streaming) {
                        var uri = ResolveURI(tr.WebUri);

                        // When resolution gives an empty string, the original track is queued
                        // unchanged.
                        if (uri != "")
                            tr = new Track(tr.Title, tr.Artist, tr.Album, tr.Duration, uri, tr.ImagePath);
                    }

                    // Local files are queued by path and remote tracks as objects; the returned
                    // index is the playlist position to play.
                    var idx = tr.IsLocal ? AudioPlayer.AddTrack(tr.Path) : AudioPlayer.AddTrack(tr);

                    // A downloaded file does not interrupt the current playback and is only
                    // queued, while a stream starts at once. The player window is shown when this
                    // is its first entry.
                    if (!AudioPlayer.PlayerEngine.IsPlaying || streaming) {
                        // Invoke runs the window calls on the UI thread, since DownloadFinished
                        // calls this method from a worker thread.
                        Invoke(new MethodInvoker(() => {
                            if (AudioPlayer.PlaylistLength == 1) AudioPlayer.Show();
                            AudioPlayer.PlayTrack(idx);
                        }));
                    }
                    return;
                }
            }

            try {
                // The call string's %f is replaced by the quoted path, e.g. /play %f with
                // C:\m\a.mp3 becomes /play "C:\m\a.mp3".
                var p = new Process {
                    StartInfo = {
                        FileName = GlobalSettings.ExternPlayerFile,
                        Arguments = GlobalSettings.ExternPlayerCallString.Replace("%f", "\"" + tr.Path + "\""),
                        WindowStyle = ProcessWindowStyle.Minimized
                    }
                };

                p.Start();
            } catch (Exception ex) {
                // Errors on start are logged with the player path and the call string.
                Log.DumpException("LastSharpDH.ExternalPlayer", ex, GlobalSettings.ExternPlayerFile + " " + GlobalSettings.ExternPlayerCallString);
            }
        }

        /// <summary>
        /// Copies the filename layout settings onto the track first, so Exists checks against the
        /// current layout. A track counts as present when that file exists, or, with
        /// RememberDownloads on, when the library lists it.
        /// </summary>
        private static Boolean TrackExists(Track tr) {
            tr.TrackNumberInFilename = GlobalSettings.TrackNumberInFilename;
            tr.ArtistInFilename = GlobalSettings.ArtistInFilename;
            tr.AlbumInFilename = GlobalSettings.AlbumInFilename;
            tr.DirectoryDepthLevel = GlobalSettings.DirectoryDepthLevel;

            return tr.Exists(GlobalSettings.MusicDirectory) ||
                   (GlobalSettings.RememberDownloads && MP3Library.Contains(tr));
        }

        /// <summary>
        /// Rebuilds the filter-file list from the filters folder. Each file is loaded into
        /// ComplexFilter and added to filterFiles and cbbFilterFile at the same index. When the
        /// folder is missing, the previous lists are kept.
        /// </summary>
        private void LoadFilterFiles() {
            var dir = GlobalSettings.StartupDirectory + "filters/";

            if (!Directory.Exists(dir))
                return;

            ComplexFilter.ClearFilterFiles();
            filterFiles.Clear();
            cbbFilterFile.Items.Clear();

            var d = new DirectoryInfo(dir);
            foreach (var file in d.GetFiles()) {
                ComplexFilter.LoadFilterFile(file.FullName);
                filterFiles.Add(file.FullName);
                cbbFilterFile.Items.Add(file.Name);
            }

            // The first file is selected when any exist, which raises
            // cbbFilter_SelectedIndexChanged.
            if (filterFiles.Count > 0) cbbFilterFile.SelectedIndex = 0;
        }

        /// <summary>
        /// Builds the filter for the current settings. Types 0 to 2 parse the filter text, and type
        /// 3 loads the station's section of the selected filter file. It then adds prefix modifiers
        /// that map filter terms to the keys of GetCompareToTable. Controls are read through
        /// ThreadSafe because worker threads call this.
        /// </summary>
        private ComplexFilter GetFilter() {
            ComplexFilter cfilter;
            var idx = ThreadSafe.Index(cbbFilter);
            var typeIdx = ThreadSafe.Index(cbbTuneIn);

            if (idx < 3) {
                cfilter = new ComplexFilter(ThreadSafe.Text(txtFilter));
            } else {
                // Without filter files an empty filter is built.
                if (filterFiles.Count == 0) cfilter = new ComplexFilter("");
                else {
                    String key;
                    // The key picks the section for this station. A tag tune-in with station text
                    // rock gives tag=rock, a similar-artist tune-in gives artist= plus the
                    // lower-cased name, and other types or a missing station text use default.
                    if (TuneInString == "") key = "default"; else switch (typeIdx) {
                        case 0: // Tag
                            key = "tag=" + TuneInString;
                            break;
                        case 1: // Similar Artists
                            key = "artist=" + TuneInString;
                            break;
                        default:
                            key = "default";
                            break;
                    }

                    cfilter = ComplexFilter.FromFile(filterFiles[ThreadSafe.Index(cbbFilterFile)], key);
                }
            }

            // For a filter file, the tooltip on the file picker shows the loaded filter, cut to 60
            // characters plus ...; it is set on the UI thread.
            if (idx == 3) {
                Invoke(new MethodInvoker(() => {
                    var str = cfilter.ToString();

                    if (str.Length > 60)
                        str = str.Substring(0, 60) + "...";

                    ttInfo.SetToolTip(cbbFilterFile, str);
                }));
            }

            // Prefixes route filter terms to compare-table keys. For complex filters, alb, art, t,
            // dur and gdur pick album, artist, title and the two duration bounds, and terms
            // without a prefix go to Artist. The artist and album types send every term to their
            // one field.
            if (idx == 0) {
                cfilter.Modifiers.Add("default", "Artist");
            } else if (idx == 1) {
                cfilter.Modifiers.Add("default", "Album");
            } else {
                cfilter.Modifiers.Add("alb", "Album");
                cfilter.Modifiers.Add("art", "Artist");
                cfilter.Modifiers.Add("t", "Title");
                cfilter.Modifiers.Add("dur", "<-Duration");
                cfilter.Modifiers.Add("gdur", ">-Duration");
                cfilter.Modifiers.Add("default", "Artist");
            }

            return cfilter;
        }

        /// <summary>
        /// Builds the trimmed, lower-cased values a filter is matched against, under the keys named
        /// by the modifiers in GetFilter. Artist and album filters fill just their field. Other
        /// settings fill all fields and put the duration string under both bound keys.
        /// </summary>
        private Hashtable GetCompareToTable(ILastFMTrack tr) {
            var h = new Hashtable();
            var f = GlobalSettings.FilterSetting;

            if (f == FilterSettings.ARTIST) {
                h["Artist"] = tr.Artist.Trim().ToLower();
            } else if (f == FilterSettings.ALBUM) {
                h["Album"] = tr.Album.Trim().ToLower();
            } else {
                h["Artist"] = tr.Artist.Trim().ToLower();
                h["Album"] = tr.Album.Trim().ToLower();
                h["Title"] = tr.Title.Trim().ToLower();
                h["<-Duration"] = h[">-Duration"] = tr.DurationString;
            }

            return h;
        }

        /// <md>
        /// * @name: MarkTracks
        /// * @access: private
        /// * @param: (none)
        /// * @return: void
        /// 
        /// ``` c#
        /// private void MarkTracks()
        /// ```
        /// 
        /// Checks all tracks on the track list which match
        /// the criteria of the complex filter.
        /// 
        /// </md>
        private void MarkTracks() {
            // Full marking: check marks are recomputed as well as colours.
            MarkTracks(false);
        }

        /// <md>
        /// * @name: MarkTracks
        /// * @access: private
        /// * @param: bool ColorOnly
        /// * @return: void
        /// 
        /// ``` c#
        /// private void MarkTracks(bool ColorOnly)
        /// ```
        /// 
        /// Checks all tracks on the track list which match
        /// the criteria of the complex filter.
        /// 
        /// </md>
        private void MarkTracks(Boolean ColorOnly) {
            // autoAdd tells tracks_ItemCheck that the following check changes come from code, so
            // they are not undone as manual clicks; it is cleared at the end.
            autoAdd = true;

            ComplexFilter cfilter = null;
            var filterChecked = ThreadSafe.Checked(cbFilter);
            var autoChecked = ThreadSafe.Checked(cbAuto);
            // && binds tighter than ||, so the filter counts as active when filter files exist and
            // a file filter is chosen, or when the filter text is not blank.
            var filterActive = (filterFiles.Count > 0 && ThreadSafe.Index(cbbFilter) > 2 || ThreadSafe.Text(txtFilter).Trim() != "");

            // A filter is built only when the filter box, auto-continue and an active filter are
            // all set. Otherwise cfilter stays null and each remaining downloadable row is
            // checked.
            if (filterChecked) {
                if (autoChecked) {
                    if (filterActive) {
                        cfilter = GetFilter();
                    }
                }
            }

            if (CurrentPlaylist != null && CurrentPlaylist.Length > 0 && tracks.Items.Count > 0) {
                for (Int32 i = 0; i < CurrentPlaylist.Length; i++) {
                    var tr = (Track) CurrentPlaylist.Get(i);
                    try {
                        // Rows that cannot be downloaded, or that already exist on disk or in the
                        // library, are unchecked and greyed in both modes.
                        if (!tr.CanDownload || TrackExists(tr)) {
                            ThreadSafe.SetCheckedAndColor(tracks, i, false, Color.DarkGray);
                            continue;
                        }

                        // With a filter, a row is checked when it matches. ColorOnly leaves the
                        // check marks as they are.
                        if (!ColorOnly && cfilter != null && cfilter.ToString() != "") {
                            var h = GetCompareToTable(tr);
                            ThreadSafe.Checked(tracks, i, cfilter.Match(h));
                        } else if (!ColorOnly) ThreadSafe.Checked(tracks, i, true);
                    } catch {
                    }
                }
            }

            autoAdd = false;
        }

        /// <summary>
        /// Adds each file in the settings folder except settings.xml as a regular-weight item under
        /// the new-window menu. Clicking such an item launches a new instance through
        /// SettingsFileClicked.
        /// </summary>
        private void LoadSettingsFiles() {
            var dir = GlobalSettings.StartupDirectory + "settings/";

            if (!Directory.Exists(dir))
                return;

            var d = new DirectoryInfo(dir);
            foreach (var file in d.GetFiles()) {
                if (file.Name == "settings.xml") continue;

                SettingFiles.Add(file.Name);

                var TSMI = miNewLastSharp.DropDownItems.Add(file.Name);
                TSMI.Font = new Font(TSMI.Font, FontStyle.Regular);

                TSMI.Click += new EventHandler(SettingsFileClicked);
            }
        }

        /// <summary>
        /// Starts another instance of the program with /s and a settings file name. The name box
        /// gives its trimmed text plus .xml, with a Unix timestamp appended to the name when that
        /// file exists (work becomes work followed by the timestamp, then .xml). An empty box and
        /// the new-file item give settings_ plus the timestamp, and a listed file uses its own
        /// name. Errors are ignored.
        /// </summary>
        private void SettingsFileClicked(object sender, EventArgs e) {
            try {
                String f;
                var item = (ToolStripItem) sender;

                // Enter in the name box calls this method with the box as sender, so the box's
                // Name selects this branch.
                if (item.Name == "txtSettingsName") {
                    if (txtSettingsName.Text.Trim() != "") {
                        var pre = txtSettingsName.Text.Trim();
                        if (File.Exists(GlobalSettings.StartupDirectory + "/settings/" + pre + ".xml")) {
                            pre += Utilities.UnixTimestamp().ToString();
                        }

                        f = pre + ".xml";
                    } else f = "settings_" + Utilities.UnixTimestamp() + ".xml";
                } else if (item.Name == "miNewSettingsFile") {
                    f = "settings_" + Utilities.UnixTimestamp() + ".xml";
                } else f = item.Text;

                var p = new Process {
                    StartInfo = {
                        UseShellExecute = true,
                        FileName = GlobalSettings.StartupDirectory + "/LastSharp.exe",
                        Arguments = "/s " + f
                    }
                };

                p.Start();
            } catch {}
        }

        /// <summary>
        /// Creates the Last.fm client chosen by UseLastFMRadioAPI and stores it in
        /// GlobalSettings.LastFM, where the rest of the program uses it. It hooks playlist progress
        /// to the form and logs in; exceptions from Handshake reach opLogin, which sets LastFM back
        /// to null.
        /// </summary>
        private void InitLastFMRadio(String u, String p) {
            if (UseLastFMRadioAPI) {
                GlobalSettings.LastFM = new LastFMRadio(GlobalSettings.LastFMClientVersion, ConnectionSettings, LastFMHelper);
            } else {
                GlobalSettings.LastFM = new LastFM(GlobalSettings.LastFMClientVersion, ConnectionSettings, LastFMHelper, LastAPI.apiKey);
            }

            GlobalSettings.LastFM.OnPlaylistProgress += ShowPlaylistDownloadProgress;
            GlobalSettings.LastFM.Handshake(u, p);
        }

        private void BeforePlaylistGet() {
            // With the API-key client, a direct-playlist tune-in (index 3) is flagged to request
            // its playlist through the API; the radio client needs no such switch.
            if (!UseLastFMRadioAPI)
                ((LastFM) GlobalSettings.LastFM).UseAPIForPlaylistRequest = ThreadSafe.Index(cbbTuneIn) == 3;
        }

        /// <summary>
        /// Logs in with the trimmed username and password, retrying until it succeeds or the user
        /// cancels. It then loads the user's playlists, unlocks the tune-in controls and adjusts
        /// the subscriber-only station types. Blank credentials do nothing.
        /// </summary>
        private void opLogin() {
            var u = username.Text.Trim();
            var p = password.Text.Trim();

            if (u == "" || p == "") return;

            while (true) {
                try {
                    InitLastFMRadio(u, p);
                } catch (Exception ex) {
                    GlobalSettings.LastFM = null;

                    if (DialogResult.Cancel == MessageBox.Show(LanguageManager.M("Verbindung fehlgeschlagen") + ":\n" + ex.Message, LanguageManager.M("Fehler"), MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning))
                        return;
                    else
                        continue;
                }

                break;
            }

            var playlists = LastAPI.GetPlaylists(GlobalSettings.LastFM.Username);

            if (playlists != null) {
                foreach (var playlist in playlists) {
                    // Duplicate playlist names get a counter so each combo item is distinct: three
                    // playlists named Mix show as Mix, Mix [2] and Mix [3]. Their keys keep the
                    // same order in UserPlaylists.
                    var i = 2;
                    var ns = playlist.Value;

                    while (cbbPlaylists.Items.Contains(ns)) {
                        ns = playlist.Value + " [" + (i++) + "]";
                    }

                    cbbPlaylists.Items.Add(ns);
                    UserPlaylists.Add(playlist.Key);
                }

                // A user without playlists leaves the list empty.
                if (cbbPlaylists.Items.Count > 0) cbbPlaylists.SelectedIndex = 0;
            }

            username.Enabled = password.Enabled = false;
            gbTuneIn.Enabled = true;
            btAudioPlayer.Enabled = !GlobalSettings.Mono;
            btConnect.Text = LanguageManager.M("Trennen");

            // ovveride if not supporter
            if (!GlobalSettings.LastFM.IsSubscriber && cbbTuneIn.Items.Count > 7) {
                cbbTuneIn.Items.RemoveAt(7);
                cbbTuneIn.Items.RemoveAt(7);
            } else if (GlobalSettings.LastFM.IsSubscriber && cbbTuneIn.Items.Count == 7) {
                cbbTuneIn.Items.Add(LanguageManager.M("cbbTuneIn[7]"));
                cbbTuneIn.Items.Add(LanguageManager.M("cbbTuneIn[8]"));
            }
        }

        /// <summary>
        /// Clears the details, the playlist, the user playlists and the track rows, unlocks the
        /// credential boxes and locks tune-in again. btConnect_Click sets GlobalSettings.LastFM to
        /// null before calling this method.
        /// </summary>
        private void opLogout() {
            ResetCurrentTrack();

            CurrentPlaylist = null;
            UserPlaylists.Clear();
            cbbPlaylists.Items.Clear();
            tracks.Items.Clear();

            username.Enabled = password.Enabled = true;
            gbTuneIn.Enabled = false;
            // No audio player exists under Mono.
            if (AudioPlayer != null) {
                AudioPlayer.Stop();
                AudioPlayer.Hide();
            }
            btAudioPlayer.Enabled = false;
            btConnect.Text = LanguageManager.M("Verbinden");
        }

        /// <summary>
        /// Lets opTuneIn add a row from its worker thread through Invoke.
        /// </summary>
        private delegate void AddListBoxDelegate(String s);
        private void AddListBox(String s) {
            tracks.Items.Add(s);
        }

        /// <summary>
        /// Maps the station type to a lastfm path built from the station text, the chosen playlist
        /// key or the logged-in username. An unknown index gives an empty string, which opTuneIn
        /// skips. It also records TuneInString for GetFilter: trimmed and lower-cased for the tag
        /// and similar-artist types, empty otherwise.
        /// </summary>
        private String GetTuneInURL() {
            var i = ThreadSafe.Index(cbbTuneIn);

            if (i < 2) {
                TuneInString = ThreadSafe.Text(station).Trim().ToLower();
            } else TuneInString = "";

            switch (i) {
                case 0: // Tag
                    return "lastfm://globaltags/" + ThreadSafe.Text(station);
                case 1: // Similar Artists
                    return "lastfm://artist/" + ThreadSafe.Text(station) + "/similarartists";
                case 2: // My Playlist
                    // The playlist picker's index selects the key from UserPlaylists.
                    return "lastfm://playlist/" + UserPlaylists[ThreadSafe.Index(cbbPlaylists)];
                case 3: // My Playlist (direct)
                    return "lastfm://playlist/" + UserPlaylists[ThreadSafe.Index(cbbPlaylists)] + "/shuffle";
                case 4: // My Neighbours
                    return "lastfm://user/" + GlobalSettings.LastFM.Username + "/neighbours";
                case 5: // My Library
                    return "lastfm://user/" + GlobalSettings.LastFM.Username + "/personal";
                case 6: // My Recommendations (S)
                    return "lastfm://user/" + GlobalSettings.LastFM.Username + "/recommended/100";
                case 7: // My Tags (S)
                    return "lastfm://usertags/" + GlobalSettings.LastFM.Username + "/" + ThreadSafe.Text(station);
                case 8: // My Loved Songs (S)
                    return "lastfm://user/" + GlobalSettings.LastFM.Username + "/loved";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Flips TuneInEnabled and sets the connect button, station box, tune-in button, station
        /// type and playlist picker from it through ThreadSafe, so worker threads can call it.
        /// </summary>
        private void TuneInToggle() {
            TuneInEnabled = !TuneInEnabled;

            ThreadSafe.Enable(btConnect, TuneInEnabled);
            // The station box is active only for the tag, similar-artist and my-tags stations.
            // The tune-in button needs at least one playlist when index 2 is chosen.
            ThreadSafe.Enable(station, TuneInEnabled && (ThreadSafe.Index(cbbTuneIn) <= 1 || ThreadSafe.Index(cbbTuneIn) == 7));
            ThreadSafe.Enable(btTuneIn, TuneInEnabled && (ThreadSafe.Index(cbbTuneIn) != 2 || UserPlaylists.Count != 0));
            ThreadSafe.Enable(cbbTuneIn, TuneInEnabled);
            ThreadSafe.Enable(cbbPlaylists, TuneInEnabled && UserPlaylists.Count > 0);
        }

        /// <summary>
        /// Puts the details panel back to its placeholder texts and image and sets
        /// CurrentTrackIndex to -1, so CurrentTrack becomes null.
        /// </summary>
        private void ResetCurrentTrack() {
            ThreadSafe.Text(lblTrackTitle, LanguageManager.M("Kein Titel ausgewählt"));
            ThreadSafe.Text(lblTrackArtist, LanguageManager.M("so far") + "...");
            ThreadSafe.Picture(pbTrackImage, pbTrackImage.InitialImage);

            CurrentTrackIndex = -1;
        }

        /// <summary>
        /// Loads a fresh playlist for the chosen station on the calling worker thread. It tunes in,
        /// fetches the tracks, wires each track's download events and URI resolver, fills the rows
        /// and marks them. Once past the guard, GettingPlaylist stays set for the whole run and is
        /// cleared on each exit.
        /// </summary>
        private void opTuneIn() {
            // Tuning in is refused while a fetch is running, when a tag, similar-artist or
            // my-tags station has no station text, and when a playlist station has no
            // playlists outside Mono.
            if (GettingPlaylist ||
                ((ThreadSafe.Index(cbbTuneIn) <= 1 || ThreadSafe.Index(cbbTuneIn) == 7) && ThreadSafe.Text(station) == "") ||
                (!GlobalSettings.Mono && ThreadSafe.Index(cbbTuneIn) == 2 && UserPlaylists.Count == 0)) {
                return;
            }

            GettingPlaylist = true;
            // The old playlist and details are dropped first, so opContinue and the filter
            // handlers do not act on stale rows while the load runs.
            CurrentPlaylist = null;
            ResetCurrentTrack();
            // Forcing TuneInEnabled to true first makes the following TuneInToggle flip it to
            // false, so the controls are always disabled while the playlist loads. Each later
            // TuneInToggle call in this method flips them back on.
            TuneInEnabled = true;
            TuneInToggle();
            // The rows are cleared on the UI thread.
            Invoke(new MethodInvoker(() => tracks.Items.Clear()));

            try {
                BeforePlaylistGet();
                var url = GetTuneInURL();

                // An empty path skips TuneIn and goes on to GetPlaylist.
                if (url != "")
                    GlobalSettings.LastFM.TuneIn(url);
            } catch (Exception ex) {
                MessageBox.Show(LanguageManager.M("Es ist ein Problem beim TuneIn aufgetreten") + ":\n\n" + ex.Message + "\n\n(Note: This error isn't caused by LastSharp - it is returned by Last.FM!)",
                                LanguageManager.M("Fehler"),
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // After a tune-in error the controls are switched back on and the flag is cleared
                // before returning.
                TuneInToggle();
                GettingPlaylist = false;
                return;
            }

            try {
                // The playlist is stored before it is checked. The call passes the configured item
                // count and a third of it, e.g. 30 and 10.
                var pl = CurrentPlaylist = GlobalSettings.LastFM.GetPlaylist(GlobalSettings.PlaylistItemNumber, GlobalSettings.PlaylistItemNumber / 3);

                if (pl.Length == 0) {
                    MessageBox.Show(LanguageManager.M("Die Playlist ist leer. Versuchen Sie eine andere Radiostation oder warten Sie eine Weile!"),
                                    LanguageManager.M("Playlist leer"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                } else {
                    ThreadSafe.BeginUpdate(tracks);

                    for (var i = 0; i < pl.Length; i++) {
                        var tr = (Track) pl.Get(i);
                        // Each track reports completion and progress to this form and resolves its
                        // URI through ResolveURI, so downloads started later reach
                        // DownloadFinished.
                        tr.OnDownloadFinished += DownloadFinished;
                        tr.OnDownloadProgress += ShowDownloadProgress;
                        tr.URIResolver = ResolveURI;

                        Invoke(new AddListBoxDelegate(AddListBox), tr.Artist + " - " + tr.Title + " (" + tr.DurationString + ")");
                    }

                    ThreadSafe.EndUpdate(tracks);
                    // MarkTracks runs after all rows exist, since it sets the checks by row index.
                    MarkTracks();
                }
            } catch (InvalidOperationException) {
                // Getting the playlist was retried, so this is useless...
            } catch (Exception ex) {
                MessageBox.Show(LanguageManager.M("Es ist ein Problem beim Laden der Playlist aufgetreten") + ":\n" + ex.Message, LanguageManager.M("Fehler"),
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

            TuneInToggle();
            GettingPlaylist = false;
        }

        /// <md>
        /// * @name: opDetails
        /// * @access: private
        /// * @param: int i > (index on playlist)
        /// * @return: void
        /// 
        /// ``` c#
        /// private void opDetails(int i)
        /// ```
        /// 
        /// Opens the details at the upper left corner of the LastSharp window,
        /// displaying track info and preview image.
        /// 
        /// </md>
        private void opDetails(Int32 i) {
            // Shows track i in the details panel and moves the bold highlight to its row. Nothing
            // changes while the current track is busy, or when track i is already shown.
            if (CurrentTrack != null && CurrentTrack.IsBusy) return;

            var tr = CurrentPlaylist.Get(i);

            if (!tr.Equals(CurrentTrack)) {
                try {
                    if (CurrentTrack != null) {
                        // The previous row's bold font moves to the new row, and the previous row
                        // gets a regular copy. With no previous track, a bold font is made for the
                        // new row.
                        var f = tracks.Items[CurrentTrackIndex].Font;
                        tracks.Items[CurrentTrackIndex].Font = new Font(f, FontStyle.Regular);
                        tracks.Items[i].Font = f;
                    } else tracks.Items[i].Font = new Font(tracks.Items[i].Font, FontStyle.Bold);

                    lblTrackTitle.Text = tr.Title + " (" + tr.DurationString + ")";
                    lblTrackArtist.Text = tr.Artist + " / " + LanguageManager.M("Album") + ": " + tr.Album;

                    if (!GlobalSettings.Mono) {
                        // The cover image is loaded from the track's image location, except under
                        // Mono.
                        pbTrackImage.ImageLocation = tr.ImagePath;
                        pbTrackImage.Refresh();
                    }

                    // Download is offered only for tracks that can still be downloaded.
                    btDownload.Enabled = tr.CanDownload;

                    Update();

                    CurrentTrackIndex = i;
                } catch (Exception ex) {
                    Log.DumpException("LastSharpForm.opDetails", ex);
                }
            }
        }

        /// <summary>
        /// Starts or stops the download of row i, depending on whether the button reads Download or
        /// Stop. A start shows the row's details, skips tracks that already exist, greys every row
        /// up to this one so they are not picked again, and calls Download. The result arrives
        /// later in DownloadFinished.
        /// </summary>
        private void opDownload(Int32 i) {
            // A start request is ignored while a download runs; the Stop mode passes so the
            // running download can be stopped.
            if (Downloading && btDownload.Text == LanguageManager.M("Download"))
                return;

            // Downloads are refused while the built-in player streams a track.
            if (AudioPlayer != null && AudioPlayer.CurrentTrackIsStream()) {
                MessageBox.Show(LanguageManager.M("Es wird aktuell ein Titel gestreamt. Ein Download ist daher nicht möglich."),
                                LanguageManager.M("Download nicht möglich"),
                                MessageBoxButtons.OK, MessageBoxIcon.Information);
                Downloading = false;
                return;
            }

            // Row i becomes the current track first, so CurrentTrack below is the requested track
            // unless opDetails returned early for a busy track.
            if (CurrentTrackIndex != i) opDetails(i);

            var tr = CurrentTrack;
            if (tr == null) return;

            Downloading = true;

            if (btDownload.Text == LanguageManager.M("Download")) {
                // abort if it exists already and auto-get is disabled
                if (TrackExists(tr)) {
                    Downloading = false;

                    if (!GlobalSettings.ContinueDownloading) {
                        if (MP3Library.Contains(tr)) {
                            if (MessageBox.Show(LanguageManager.M("Die Datei wurde bereits einmal heruntergeladen und gemerkt. Noch einmal herunterladen?"),
                                                LanguageManager.M("Datei gemerkt"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) {
                                MP3Library.Remove(tr);
                                opDownload(i);
                            }
                        } else {
                            MessageBox.Show(LanguageManager.M("Die Datei befindet sich bereits auf Ihrem Rechner."),
                                            LanguageManager.M("Datei vorhanden."),
                                            MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                    } else {
                        opContinue();
                    }
                    return;
                }

                // This toggle disables the tune-in controls for the whole download.
                // DownloadFinished re-enables them by forcing TuneInEnabled, and the stop branch
                // below re-enables them by toggling again.
                TuneInToggle();

                tracks.Items[i].Selected = true;
                btDownload.Text = LanguageManager.M("Stop");
                btDownload.ImageIndex = 1;

                tracks.BeginUpdate();
                // Marks rows 0 through the current one as done. For example, a start on row 4
                // greys rows 0 to 4, so opContinue and later marking only consider the rows after
                // it.
                for (var ii = 0; ii <= CurrentTrackIndex; ii++) {
                    try {
                        var t = CurrentPlaylist.Get(ii);
                        t.CanDownload = false;
                        tracks.Items[ii].Checked = false;
                        tracks.Items[ii].ForeColor = Color.DarkGray;
                    } catch {}
                }
                tracks.EndUpdate();

                try {
                    tracks.Items[i].Font = new Font(tracks.Items[i].Font, FontStyle.Bold);
                    // Starting a download resets the count of rows opContinue has examined.
                    CheckedTracksNum = 0;
                    ThreadSafe.Text(niLastSharp, this, "Downloading: " + tr.Artist + " - " + tr.Title);

                    Track.CheckForDownloadTimeout = true;
                    tr.Download(GlobalSettings.MusicDirectory);
                } catch {}
            } else {
                // Stop cancels the running download and switches the tune-in controls back on by
                // toggling again.
                tr.StopDownload();
                TuneInToggle();
                btDownload.Text = LanguageManager.M("Download");
                btDownload.ImageIndex = 0;
            }
        }

        /// <summary>
        /// Finds the next checked row after the current track and downloads it on the UI thread.
        /// When no checked row remains and playlist reloading is on, it reloads the station and
        /// starts again from row 0; otherwise the run ends.
        /// </summary>
        private void opContinue() {
            // Automatically select an item and download it
            // if this was clicked directly afterwards, we
            // could be stupid enough to DL all the playlist
            // (and more)!
            if (CurrentPlaylist == null || CurrentPlaylist.Length < 1) return;

            var NextTrackIndex = -1;
            while (NextTrackIndex < 0) {
                // The search starts after the current row. With CurrentTrackIndex 4 in a 10-row
                // list, rows 5 to 9 are tested and a check on row 7 picks it; after a reload
                // CurrentTrackIndex is -1, so row 0 is tested first.
                var i = CurrentTrackIndex + 1;
                for (; i < CurrentPlaylist.Length; i++) {
                    // avoid endless loop
                    if (++CheckedTracksNum > MaxContinueDownloadTries) {
                        MessageBox.Show(LanguageManager.M("Es wurde kein passender Titel gefunden!") + " (" + MaxContinueDownloadTries + " " + LanguageManager.M("Versuche") + ")",
                                        LanguageManager.M("Automatischer Download beendet"),
                                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }

                    if (ThreadSafe.Checked(tracks, i)) {
                        break;
                    }
                }

                // Reaching the end of the list means no checked row was found.
                if (i == CurrentPlaylist.Length) {
                    if (GlobalSettings.ReloadPlaylist) {
                        // opTuneIn runs on this same thread and clears GettingPlaylist before it
                        // returns. The wait covers a load that another thread had already started,
                        // then the search recurses on the new playlist.
                        opTuneIn();
                        do {
                            Thread.Sleep(300);
                        } while (GettingPlaylist);

                        opContinue();
                    }
                    return;
                }

                NextTrackIndex = i;
            }

            // A found row resets the count.
            CheckedTracksNum = 0;
            if (NextTrackIndex >= 0) {
                // opDownload touches controls, so it is invoked on the UI thread.
                Invoke(new MethodInvoker(() => {
                    opDownload(NextTrackIndex);
                }));
            }
        }

        /// <summary>
        /// Stops a running download, saves the settings, the download library and the player
        /// playlist, and stops playback. It then empties and removes the CoverTemp folder under the
        /// music directory and ends the UI thread's message loop. Errors while removing the
        /// temporary covers or exiting are ignored.
        /// </summary>
        private void opClose() {
            if (Downloading)
                CurrentTrack.StopDownload();

            GlobalSettings.SaveSettings();
            MP3Library.Save();

            if (AudioPlayer.AudioPlayerWorking) {
                AudioPlayer.SavePlaylist();

                AudioPlayer.PlayerEngine.StopAll();
            }

            var tempDir = GlobalSettings.MusicDirectory + "CoverTemp/";

            if (Directory.Exists(tempDir)) {
                try {
                    var d = new DirectoryInfo(tempDir);
                    foreach (var file in d.GetFiles()) {
                        File.Delete(file.FullName);
                    }

                    Directory.Delete(tempDir);
                } catch {
                }
            }

            try {
                Application.ExitThread();
            } catch {
            }
        }

        private void btQuit_Click(object sender, EventArgs e) {
            Close();
        }

        private void btConnect_Click(object sender, EventArgs e) {
            // With no Last.fm client the button logs in. Otherwise the client is set to null
            // before opLogout resets the form.
            if (GlobalSettings.LastFM == null) {
                opLogin();
            } else {
                GlobalSettings.LastFM = null;
                opLogout();
            }
        }

        private void btAbout_Click(object sender, EventArgs e) {
            new About().ShowDialog();
        }

        private void btTuneIn_Click(object sender, EventArgs e) {
            // Tuning in runs on a new thread, so the network calls do not block the window.
            new Thread(() => opTuneIn()).Start();
        }

        private void cbbTuneIn_SelectedIndexChanged(object sender, EventArgs e) {
            // The combo index is cast to TuneInSettings, so the items must stay in the enum's
            // order. The station box is enabled for the tag, similar-artist and my-tags types, and
            // the playlist picker is shown for the two playlist types.
            GlobalSettings.TuneInSetting = (TuneInSettings) cbbTuneIn.SelectedIndex;
            station.Enabled = GlobalSettings.TuneInSetting == TuneInSettings.GLOBALTAG ||
                              GlobalSettings.TuneInSetting == TuneInSettings.SIMILAR ||
                              GlobalSettings.TuneInSetting == TuneInSettings.MYTAGS;
            cbbPlaylists.Visible = GlobalSettings.TuneInSetting == TuneInSettings.PLAYLIST ||
                                   GlobalSettings.TuneInSetting == TuneInSettings.DIRECTPLAYLIST;
        }

        /// <summary>
        /// Serves both the username and the password box: Enter connects or disconnects, and the
        /// key is suppressed.
        /// </summary>
        private void password_KeyDown(object sender, KeyEventArgs e) {
            if (e.KeyCode == Keys.Return) {
                btConnect_Click(sender, new EventArgs());
                e.SuppressKeyPress = true;
            }
        }

        /// <summary>
        /// Enter in the station box starts a tune-in.
        /// </summary>
        private void station_KeyDown(object sender, KeyEventArgs e) {
            if (e.KeyCode == Keys.Return) {
                btTuneIn_Click(sender, new EventArgs());
                e.SuppressKeyPress = true;
            }
        }

        private void btAudioPlayer_Click(object sender, EventArgs e) {
            AudioPlayer.Show();
        }

        /// <summary>
        /// Double-clicking a selected row shows its details.
        /// </summary>
        private void tracks_DoubleClick(object sender, EventArgs e) {
            if (tracks.Items.Count == 0) return;

            if (tracks.SelectedIndices.Count > 0) {
                var idx = tracks.SelectedIndices[0];

                if (idx < 0)
                    return;

                opDetails(idx);
            }
        }

        /// <summary>
        /// Set while code changes the check marks (MarkTracks and the select and deselect items),
        /// so tracks_ItemCheck lets those changes through.
        /// </summary>
        private bool autoAdd = false;

        /// <summary>
        /// Keeps rows that cannot be downloaded unchecked, even for changes made by code, and lets
        /// other code changes pass while autoAdd is set. A manual change is undone when the click
        /// lands more than 15 pixels right of the list's left edge, beside the box, or when filter
        /// and auto-continue are both on.
        /// </summary>
        private void tracks_ItemCheck(object sender, ItemCheckEventArgs e) {
            var tr = CurrentPlaylist.Get(e.Index);
            if (tr != null && !tr.CanDownload) {
                e.NewValue = CheckState.Unchecked;
                return;
            }

            if (autoAdd) return;

            // The pointer position is converted to list coordinates on the UI thread: a click at x
            // 8 toggles the box, while one at x 40 on the text is undone.
            var p = MousePosition;
            var ip = p;

            Invoke(new MethodInvoker(() => {
                ip = tracks.PointToClient(p);
            }));

            if (ip.X > 15 || (cbFilter.Checked && cbAuto.Checked)) // don't allow manual modification if auto is on and filter enabled
                e.NewValue = e.CurrentValue;
        }

        private void btDownload_Click(object sender, EventArgs e) {
            opDownload(CurrentTrackIndex);
        }

        private void cbAuto_CheckedChanged(object sender, EventArgs e) {
            // One chained assignment enables the reload, filter and filter-text controls and
            // stores the auto-continue setting. Turning it off also clears the filter box, which
            // in turn sets the filter setting to OFF.
            cbReloadPlaylist.Enabled =
            cbFilter.Enabled =
            cbbFilter.Enabled =
            txtFilter.Enabled = GlobalSettings.ContinueDownloading = ((CheckBox) sender).Checked;

            if (!cbFilter.Enabled)
                cbFilter.Checked = false;
        }

        private void cbReloadPlaylist_CheckedChanged(object sender, EventArgs e) {
            GlobalSettings.ReloadPlaylist = cbReloadPlaylist.Checked;
        }

        private void cbFilter_CheckedChanged(object sender, EventArgs e) {
            // The marks are recomputed only when a playlist exists and auto-continue is on.
            // Unchecking the box stores UseFilter as false and sets FilterSetting to OFF.
            if (CurrentPlaylist != null && CurrentPlaylist.Length > 0 && cbAuto.Checked) {
                try {
                    MarkTracks();
                } catch {}
            }

            if (!(GlobalSettings.UseFilter = cbFilter.Checked))
                GlobalSettings.FilterSetting = FilterSettings.OFF;
        }

        private void txtFilter_TextChanged(object sender, EventArgs e) {
            // Each edit stores the text and re-marks the rows while the filter box is checked.
            GlobalSettings.FilterString = txtFilter.Text;

            if (CurrentPlaylist != null && CurrentPlaylist.Length > 0 && cbFilter.Checked) {
                try {
                    MarkTracks();
                } catch {}
            }
        }

        /// <summary>
        /// Serves both cbbFilter and cbbFilterFile. The stored filter type follows cbbFilter only
        /// while the filter box is checked. The prefix tooltip is active only for the complex
        /// filter, and a file type (index above 2) swaps the text box for the file picker and its
        /// reload button.
        /// </summary>
        private void cbbFilter_SelectedIndexChanged(object sender, EventArgs e) {
            if (cbFilter.Checked) GlobalSettings.FilterSetting = (FilterSettings) cbbFilter.SelectedIndex;

            if (CurrentPlaylist != null && CurrentPlaylist.Length > 0 && cbFilter.Checked) {
                try {
                    MarkTracks();
                } catch {}
            }

            ttFilterInfo.Active = GlobalSettings.FilterSetting == FilterSettings.COMPLEX;

            btReloadFilterFile.Visible =
                cbbFilterFile.Visible = cbbFilter.SelectedIndex > 2;
            txtFilter.Visible = !cbbFilterFile.Visible;
        }

        private void cbPlayAfterDownload_CheckedChanged(object sender, EventArgs e) {
            GlobalSettings.PlayAfterDownload = cbPlayAfterDownload.Checked;
        }

        private void cbScrobble_CheckedChanged(object sender, EventArgs e) {
            GlobalSettings.ScrobbleAfterPlay = cbScrobble.Checked;
        }

        private void username_TextChanged(object sender, EventArgs e) {
            // The credential and station boxes store their trimmed text in GlobalSettings on every
            // edit.
            GlobalSettings.Username = username.Text.Trim();
        }

        private void password_TextChanged(object sender, EventArgs e) {
            GlobalSettings.Password = password.Text.Trim();
        }

        private void station_TextChanged(object sender, EventArgs e) {
            GlobalSettings.Station = station.Text.Trim();
        }

        private void btFurther_Click(object sender, EventArgs e) {
            // The advanced settings dialog is modal; afterwards the player's stay-on-top state is
            // applied again from the setting, which may have changed.
            Settings.Create().ShowDialog();

            if (AudioPlayer.AudioPlayerWorking)
                AudioPlayer.TopMost = GlobalSettings.AudioPlayerInFront;
        }

        /// <summary>
        /// Reloads the selected filter file, or scans the folder when no file had been found, then
        /// re-marks the rows.
        /// </summary>
        private void btReloadFilterFile_Click(object sender, EventArgs e) {
            if (filterFiles.Count > 0) {
                ComplexFilter.LoadFilterFile(filterFiles[cbbFilterFile.SelectedIndex], true);
            } else LoadFilterFiles();

            try {
                MarkTracks();
            } catch {}
        }

        private void LastSharpForm_Resize(object sender, EventArgs e) {
            // With minimise-to-tray on, minimising shows the tray icon and hides the window;
            // double-clicking the icon restores it.
            if (GlobalSettings.MinimizeToTaskBar) {
                niLastSharp.Visible = WindowState == FormWindowState.Minimized;

                if (niLastSharp.Visible) Hide();
            }
        }

        private void niLastSharp_MouseDoubleClick(object sender, MouseEventArgs e) {
            Show();
            WindowState = FormWindowState.Normal;
        }

        private void LastSharpForm_FormClosing(object sender, FormClosingEventArgs e) {
            // Closing asks for confirmation: No keeps the window open, Yes saves and exits through
            // opClose.
            if (MessageBox.Show(this, LanguageManager.M("Soll LastSharp wirklich beendet werden?"), LanguageManager.M("Wirklich beenden?"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) {
                e.Cancel = true;
                return;
            }

            opClose();
        }

        /// <summary>
        /// The track menu opens only on a selected row. Download and play-only need a downloadable
        /// track and no running download, play-only is also off under Mono, and select-all and
        /// deselect-all are off while the filter is in use.
        /// </summary>
        private void TrackOptions_Opening(object sender, CancelEventArgs e) {
            if (tracks.SelectedIndices.Count <= 0) {
                e.Cancel = true;
            } else {
                var idx = tracks.SelectedIndices[0];

                if (idx >= 0) {
                    tracks.Items[idx].Selected = true;
                    var tr = CurrentPlaylist.Get(idx);

                    tsiDownload.Enabled = tr.CanDownload && !Downloading;
                    tsiPlayOnly.Enabled = !GlobalSettings.Mono && tr.CanDownload && !Downloading;
                } else e.Cancel = true;
            }

            tsiDeselectAll.Enabled = tsiSelectAll.Enabled = !GlobalSettings.UseFilter;
        }

        private void liShowDetails_Click(object sender, EventArgs e) {
            // Acts on the first selected row; TrackOptions_Opening opens the menu only when a row
            // is selected.
            opDetails(tracks.SelectedIndices[0]);
        }

        private void liDownload_Click(object sender, EventArgs e) {
            opDownload(tracks.SelectedIndices[0]);
        }

        /// <summary>
        /// Checks each downloadable row and unchecks the rest under autoAdd, so tracks_ItemCheck
        /// does not undo the changes.
        /// </summary>
        private void liSelectAll_Click(object sender, EventArgs e) {
            if (tracks.Items.Count == 0) return;

            autoAdd = true;
            for (var i = 0; i < CurrentPlaylist.Length; i++) {
                tracks.Items[i].Checked = CurrentPlaylist.Get(i).CanDownload;
            }
            autoAdd = false;
        }

        private void liDeselectAll_Click(object sender, EventArgs e) {
            if (tracks.Items.Count == 0) return;

            // autoAdd lets the unchecks pass tracks_ItemCheck.
            autoAdd = true;
            for (var i = 0; i < CurrentPlaylist.Length; i++) {
                tracks.Items[i].Checked = false;
            }
            autoAdd = false;
        }

        /// <summary>
        /// Streams the selected track without saving it. The warning is shown until the user
        /// answers Yes once. Rows up to the chosen one are greyed as for a download, so they are
        /// not downloaded later, and the download button is disabled.
        /// </summary>
        private void liPlayOnly_Click(object sender, EventArgs e) {
            if (Downloading || !AudioPlayer.AudioPlayerWorking || CurrentPlaylist == null || CurrentPlaylist.Length == 0)
                return;

            if (GlobalSettings.ShowStreamWarning && DialogResult.No == MessageBox.Show(LanguageManager.M("StreamWarning"), LanguageManager.M("Streaming"), MessageBoxButtons.YesNo, MessageBoxIcon.Information)) {
                return;
            } else GlobalSettings.ShowStreamWarning = false;

            AudioPlayer.Show();

            var idx = tracks.SelectedIndices[0];
            var tr = CurrentPlaylist.Get(idx);

            tracks.BeginUpdate();
            for (var i = 0; i <= idx; i++) {
                try {
                    var t = CurrentPlaylist.Get(i);
                    t.CanDownload = false;
                    tracks.Items[i].Checked = false;
                    tracks.Items[i].ForeColor = Color.DarkGray;
                } catch {}
            }
            tracks.EndUpdate();

            opDetails(idx);
            btDownload.Enabled = false;

            PlayTrack(tr, true);
        }

        /// <summary>
        /// Reports the selected track as loved. Success shows a message; other responses are
        /// silent.
        /// </summary>
        private void zuLieblingsliedernHinzufügenToolStripMenuItem_Click(object sender, EventArgs e) {
            if (GlobalSettings.LastFM != null) {
                var tr = CurrentPlaylist.Get(tracks.SelectedIndices[0]);
                var resp = GlobalSettings.LastFM.Scrobble(tr, ScrobbleAction.LOVED);

                if (resp == ScrobbleResponse.SUCCESS)
                    MessageBox.Show(LanguageManager.M("Der Titel wurde zu Ihren Lieblingsliedern hinzugefügt."), LanguageManager.M("Erledigt"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        private void titelBannenToolStripMenuItem_Click(object sender, EventArgs e) {
            // Works like the love item, with the banned action.
            if (GlobalSettings.LastFM != null) {
                var resp = GlobalSettings.LastFM.Scrobble(CurrentPlaylist.Get(tracks.SelectedIndices[0]), ScrobbleAction.BANNED);

                if (resp == ScrobbleResponse.SUCCESS)
                    MessageBox.Show(LanguageManager.M("Der Titel wurde gebannt."), LanguageManager.M("Erledigt"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        private void cmLastLoaded_Opening(object sender, CancelEventArgs e) {
            // The last-loaded menu opens only on a selected row when at least one download exists,
            // so the --- placeholder row is never used.
            if (lbLastLoaded.SelectedIndices.Count == 0 || LastLoaded.Length == 0) {
                e.Cancel = true;
                return;
            }

            var idx = lbLastLoaded.SelectedIndex;

            if (idx < 0)
                e.Cancel = true;
        }

        private void lbLastLoaded_MouseDown(object sender, MouseEventArgs e) {
            // A mouse press selects the row under the pointer, so the context menu acts on it. A
            // press on empty space clears the selection, and the menu then stays closed.
            var i = lbLastLoaded.IndexFromPoint(lbLastLoaded.PointToClient(MousePosition));

            if (i >= 0)
                lbLastLoaded.SelectedIndex = i;
            else
                lbLastLoaded.SelectedIndices.Clear();
        }

        private void tsiPlay_Click(object sender, EventArgs e) {
            // The rows are newest first and LastLoaded is oldest first: with three entries, row 0
            // maps to LastLoaded index 2.
            var tr = LastLoaded.Get(lbLastLoaded.Items.Count - 1 - lbLastLoaded.SelectedIndex);
            PlayTrack(tr, false);
        }

        /// <summary>
        /// Opens the folder that holds the downloaded file with the shell, or reports that the file
        /// is missing.
        /// </summary>
        private void tsiOpenFolder_Click(object sender, EventArgs e) {
            var tr = LastLoaded.Get(lbLastLoaded.Items.Count - 1 - lbLastLoaded.SelectedIndex);
            var path = tr.Path;

            if (File.Exists(path)) {
                var org_file = new FileInfo(path);
                var dir = org_file.DirectoryName;

                var p = new Process {
                    StartInfo = {
                        FileName = dir
                    }
                };

                // Mono's shell execute finds no program for a folder; xdg-open opens it.
                if (GlobalSettings.Mono) {
                    p.StartInfo.FileName = "xdg-open";
                    p.StartInfo.Arguments = "\"" + dir + "\"";
                }

                p.Start();
            } else {
                MessageBox.Show(LanguageManager.M("Die Datei existiert nicht."), LanguageManager.M("Fehler"),
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void btNewLastSharp_Click(object sender, EventArgs e) {
            // A left click opens the same menu as a right click, at the pointer.
            btNewLastSharp.ContextMenuStrip.Show(MousePosition);
        }

        private void txtSettingsName_KeyDown(object sender, KeyEventArgs e) {
            // Enter with text in the box launches a new instance with that name and keeps the key
            // from reaching the box.
            if (e.KeyCode == Keys.Return && txtSettingsName.Text != "") {
                SettingsFileClicked(sender, e);
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
        }

        /// <md>
        /// * @name: CheckedTracksNum
        /// * @access: private
        /// * @type: int
        /// 
        /// Number of conseveziv checked tracks
        /// which will get tried to download.
        /// 
        /// </md>
        private int CheckedTracksNum = 0;

        /// <summary>
        /// The track at CurrentTrackIndex, or null when none is shown. It reads CurrentPlaylist, so
        /// the index must be reset whenever the playlist is replaced, as opTuneIn does through
        /// ResetCurrentTrack.
        /// </summary>
        private Track CurrentTrack {
            get {
                if (CurrentTrackIndex < 0)
                    return null;

                return (Track) CurrentPlaylist.Get(CurrentTrackIndex);
            }
        }

        private static int MaxPlaylistItems {
            get {
                return GlobalSettings.PlaylistItemNumber;
            }
        }

    }
}
