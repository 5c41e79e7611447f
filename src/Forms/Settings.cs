/*
 * Shows the advanced settings dialog. The constructor builds the controls, passes them through
 * LanguageManager, fills the audio engine and language lists, and then copies each GlobalSettings
 * value into its control. btOK_Click copies the values back. Combo-box indexes stand for booleans,
 * enum values and depth levels, so the order of items in InitializeComponent and AudioSettings
 * must match the index mapping used in both directions.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using LastSharp.Audio;
using LastSharp.Classes.Static;

namespace LastSharp.Forms {
    /// <summary>
    /// The advanced settings: every setting that the main window does not edit. OK stores them in
    /// GlobalSettings, which saves them with the others on close; Cancel leaves them as they were.
    /// </summary>
    public class Settings : Form {
        private GroupBox gbConnection, gbProgram, gbDownloads, gbPlayback;
        private TextBox txtLastFMAddress, txtProxyHost, txtProxyUsername, txtProxyPassword, txtMusicDirectory, txtCoverFilename, txtNormalizeParameters, txtExternPlayerFile, txtExternPlayerCallString;
        private ComboBox cbbRadioAPI, cbbLanguage, cbbDirectoryDepthLevel, cbbAudioEngine;
        private NumericUpDown nudTuneInPause, nudPlaylistItemNumber;
        private CheckBox cbResolveMP3, cbCheckForUpdate, cbMinimizeToTaskBar, cbTrackNumberInFilename, cbArtistInFilename, cbAlbumInFilename, cbSaveCovers, cbNormalizeFiles,
                         cbRememberDownloads, cbScrobbleAfterDownload, cbCreateM3UPlaylists, cbAudioPlayerInFront, cbUseExternPlayer;
        private Button btOK, btCancel;

        public static Settings Create() {
            return new Settings();
        }

        public Settings() {
            InitializeComponent();
            Translate(this);

            // The list index is cast to and from AudioSettings when loading and saving. This
            // matches only while the enum's values run 0, 1, 2… in declaration order.
            cbbAudioEngine.Items.AddRange(Enum.GetNames(typeof(AudioSettings)));
            var lang = GlobalSettings.StartupDirectory + "lang/";
            if (Directory.Exists(lang))
                cbbLanguage.Items.AddRange(Directory.GetFiles(lang, "*.xml").Select(Path.GetFileNameWithoutExtension).OrderBy(n => n).ToArray());

            txtLastFMAddress.Text = GlobalSettings.LastFMAddress;
            txtProxyHost.Text = GlobalSettings.ProxyHost;
            txtProxyUsername.Text = GlobalSettings.ProxyUsername;
            txtProxyPassword.Text = GlobalSettings.ProxyPassword;
            // Index 0 is "Radio-Protokoll" (true) and 1 is "Web-Service" (false). btOK_Click maps
            // them back the same way.
            cbbRadioAPI.SelectedIndex = GlobalSettings.RadioAPI ? 0 : 1;
            // Setting NumericUpDown.Value outside the control's range throws. A stored pause must
            // lie in 0–60000 and a playlist length in 1–1000.
            nudTuneInPause.Value = GlobalSettings.TuneInPause;
            nudPlaylistItemNumber.Value = GlobalSettings.PlaylistItemNumber;
            cbResolveMP3.Checked = GlobalSettings.ResolveMP3;
            // A language that is not in the list leaves nothing selected. btOK_Click then keeps
            // the stored language.
            cbbLanguage.SelectedItem = GlobalSettings.Language;
            cbCheckForUpdate.Checked = GlobalSettings.CheckForUpdate;
            cbMinimizeToTaskBar.Checked = GlobalSettings.MinimizeToTaskBar;
            txtMusicDirectory.Text = GlobalSettings.MusicDirectory;
            // 0 means no subfolders, 1 an artist folder, 2 artist/album folders. A stored value
            // outside 0–2 throws here.
            cbbDirectoryDepthLevel.SelectedIndex = GlobalSettings.DirectoryDepthLevel;
            cbTrackNumberInFilename.Checked = GlobalSettings.TrackNumberInFilename;
            cbArtistInFilename.Checked = GlobalSettings.ArtistInFilename;
            cbAlbumInFilename.Checked = GlobalSettings.AlbumInFilename;
            cbSaveCovers.Checked = GlobalSettings.SaveCovers;
            txtCoverFilename.Text = GlobalSettings.CoverFilename;
            cbNormalizeFiles.Checked = GlobalSettings.NormalizeFiles;
            txtNormalizeParameters.Text = GlobalSettings.NormalizeParameters;
            cbRememberDownloads.Checked = GlobalSettings.RememberDownloads;
            cbScrobbleAfterDownload.Checked = GlobalSettings.ScrobbleAfterDownload;
            cbCreateM3UPlaylists.Checked = GlobalSettings.CreateM3UPlaylists;
            cbbAudioEngine.SelectedIndex = (int) GlobalSettings.AudioEngine;
            cbAudioPlayerInFront.Checked = GlobalSettings.AudioPlayerInFront;
            cbUseExternPlayer.Checked = GlobalSettings.UseExternPlayer;
            txtExternPlayerFile.Text = GlobalSettings.ExternPlayerFile;
            txtExternPlayerCallString.Text = GlobalSettings.ExternPlayerCallString;
        }

        private static void Translate(Control control) {
            LanguageManager.L(control);
            foreach (Control c in control.Controls) {
                Translate(c);
            }
        }

        /// <summary>
        /// Runs before the dialog closes with OK, because btOK's DialogResult ends the modal loop
        /// after its Click handlers. Text boxes are trimmed, except the password, whose spaces may
        /// belong to it.
        /// </summary>
        private void btOK_Click(object sender, EventArgs e) {
            GlobalSettings.LastFMAddress = txtLastFMAddress.Text.Trim();
            GlobalSettings.ProxyHost = txtProxyHost.Text.Trim();
            GlobalSettings.ProxyUsername = txtProxyUsername.Text.Trim();
            GlobalSettings.ProxyPassword = txtProxyPassword.Text;
            GlobalSettings.RadioAPI = cbbRadioAPI.SelectedIndex == 0;
            GlobalSettings.TuneInPause = (int) nudTuneInPause.Value;
            GlobalSettings.PlaylistItemNumber = (int) nudPlaylistItemNumber.Value;
            GlobalSettings.ResolveMP3 = cbResolveMP3.Checked;
            if (cbbLanguage.SelectedItem != null)
                GlobalSettings.Language = (String) cbbLanguage.SelectedItem;
            GlobalSettings.CheckForUpdate = cbCheckForUpdate.Checked;
            GlobalSettings.MinimizeToTaskBar = cbMinimizeToTaskBar.Checked;
            // The downloads append their folders and files to the music folder.
            GlobalSettings.MusicDirectory = txtMusicDirectory.Text.Trim().TrimEnd('/', '\\') + "/";
            GlobalSettings.DirectoryDepthLevel = cbbDirectoryDepthLevel.SelectedIndex;
            GlobalSettings.TrackNumberInFilename = cbTrackNumberInFilename.Checked;
            GlobalSettings.ArtistInFilename = cbArtistInFilename.Checked;
            GlobalSettings.AlbumInFilename = cbAlbumInFilename.Checked;
            GlobalSettings.SaveCovers = cbSaveCovers.Checked;
            GlobalSettings.CoverFilename = txtCoverFilename.Text.Trim();
            GlobalSettings.NormalizeFiles = cbNormalizeFiles.Checked;
            GlobalSettings.NormalizeParameters = txtNormalizeParameters.Text.Trim();
            GlobalSettings.RememberDownloads = cbRememberDownloads.Checked;
            GlobalSettings.ScrobbleAfterDownload = cbScrobbleAfterDownload.Checked;
            GlobalSettings.CreateM3UPlaylists = cbCreateM3UPlaylists.Checked;
            GlobalSettings.AudioEngine = (AudioSettings) cbbAudioEngine.SelectedIndex;
            GlobalSettings.AudioPlayerInFront = cbAudioPlayerInFront.Checked;
            GlobalSettings.UseExternPlayer = cbUseExternPlayer.Checked;
            GlobalSettings.ExternPlayerFile = txtExternPlayerFile.Text.Trim();
            GlobalSettings.ExternPlayerCallString = txtExternPlayerCallString.Text.Trim();
        }

        /// <summary>
        /// The label is placed 3 px below the top of the 20-px control it names at the same y, so
        /// the text lines up with the box.
        /// </summary>
        private static Label Caption(String text, int y) {
            return new Label {AutoSize = true, Location = new Point(8, y + 3), Text = text};
        }

        /// <summary>
        /// Lays out four group boxes with fixed coordinates and the item lists that the index
        /// mappings rely on. Only btOK has a Click handler. btCancel closes through its
        /// DialogResult and CancelButton (Esc) without touching GlobalSettings.
        /// </summary>
        private void InitializeComponent() {
            txtLastFMAddress = new TextBox {Location = new Point(124, 20), Size = new Size(138, 20)};
            txtProxyHost = new TextBox {Location = new Point(124, 46), Size = new Size(138, 20)};
            txtProxyUsername = new TextBox {Location = new Point(124, 72), Size = new Size(138, 20)};
            txtProxyPassword = new TextBox {Location = new Point(124, 98), PasswordChar = '*', Size = new Size(138, 20)};
            cbbRadioAPI = new ComboBox {DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(124, 124), Size = new Size(138, 21)};
            cbbRadioAPI.Items.AddRange(new object[] {"Radio-Protokoll", "Web-Service"});
            nudTuneInPause = new NumericUpDown {Increment = 100, Location = new Point(124, 150), Maximum = 60000, Size = new Size(70, 20)};
            nudPlaylistItemNumber = new NumericUpDown {Location = new Point(124, 176), Maximum = 1000, Minimum = 1, Size = new Size(70, 20)};
            cbResolveMP3 = new CheckBox {AutoSize = true, Location = new Point(10, 202), Text = "MP3-Links auflösen"};
            gbConnection = new GroupBox {Location = new Point(12, 12), Size = new Size(270, 226), Text = "Verbindung"};
            gbConnection.Controls.AddRange(new Control[] {Caption("Last.fm-Adresse", 20), txtLastFMAddress, Caption("Proxy (Host:Port)", 46), txtProxyHost, Caption("Proxy-Benutzer", 72), txtProxyUsername,
                                                          Caption("Proxy-Passwort", 98), txtProxyPassword, Caption("Schnittstelle", 124), cbbRadioAPI, Caption("TuneIn-Pause (ms)", 150), nudTuneInPause,
                                                          Caption("Playlist-Länge", 176), nudPlaylistItemNumber, cbResolveMP3});

            cbbLanguage = new ComboBox {DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(202, 20), Size = new Size(60, 21)};
            cbCheckForUpdate = new CheckBox {AutoSize = true, Location = new Point(10, 48), Text = "Nach Updates suchen"};
            cbMinimizeToTaskBar = new CheckBox {AutoSize = true, Location = new Point(10, 70), Text = "In den Infobereich minimieren"};
            gbProgram = new GroupBox {Location = new Point(12, 244), Size = new Size(270, 96), Text = "Programm"};
            gbProgram.Controls.AddRange(new Control[] {Caption("Sprache (ab dem nächsten Start)", 20), cbbLanguage, cbCheckForUpdate, cbMinimizeToTaskBar});

            txtMusicDirectory = new TextBox {Location = new Point(100, 20), Size = new Size(162, 20)};
            cbbDirectoryDepthLevel = new ComboBox {DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(100, 46), Size = new Size(162, 21)};
            cbbDirectoryDepthLevel.Items.AddRange(new object[] {"Keine", "Interpret", "Interpret/Album"});
            cbTrackNumberInFilename = new CheckBox {AutoSize = true, Location = new Point(10, 74), Text = "Titelnummer im Dateinamen"};
            cbArtistInFilename = new CheckBox {AutoSize = true, Location = new Point(10, 96), Text = "Interpret im Dateinamen"};
            cbAlbumInFilename = new CheckBox {AutoSize = true, Location = new Point(10, 118), Text = "Album im Dateinamen"};
            cbSaveCovers = new CheckBox {AutoSize = true, Location = new Point(10, 144), Text = "Cover speichern als"};
            txtCoverFilename = new TextBox {Location = new Point(172, 142), Size = new Size(90, 20)};
            cbNormalizeFiles = new CheckBox {AutoSize = true, Location = new Point(10, 170), Text = "Normalisieren (mp3gain)"};
            txtNormalizeParameters = new TextBox {Location = new Point(172, 168), Size = new Size(90, 20)};
            cbRememberDownloads = new CheckBox {AutoSize = true, Location = new Point(10, 196), Text = "Downloads merken"};
            cbScrobbleAfterDownload = new CheckBox {AutoSize = true, Location = new Point(10, 218), Text = "Nach dem Download scrobbeln"};
            cbCreateM3UPlaylists = new CheckBox {AutoSize = true, Location = new Point(10, 240), Text = "M3U-Playlists erstellen"};
            gbDownloads = new GroupBox {Location = new Point(290, 12), Size = new Size(270, 266), Text = "Downloads"};
            gbDownloads.Controls.AddRange(new Control[] {Caption("Musikordner", 20), txtMusicDirectory, Caption("Unterordner", 46), cbbDirectoryDepthLevel, cbTrackNumberInFilename, cbArtistInFilename,
                                                         cbAlbumInFilename, cbSaveCovers, txtCoverFilename, cbNormalizeFiles, txtNormalizeParameters, cbRememberDownloads, cbScrobbleAfterDownload, cbCreateM3UPlaylists});

            cbbAudioEngine = new ComboBox {DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(124, 20), Size = new Size(138, 21)};
            cbAudioPlayerInFront = new CheckBox {AutoSize = true, Location = new Point(10, 48), Text = "AudioPlayer im Vordergrund"};
            cbUseExternPlayer = new CheckBox {AutoSize = true, Location = new Point(10, 70), Text = "Externen Player verwenden"};
            txtExternPlayerFile = new TextBox {Location = new Point(124, 94), Size = new Size(138, 20)};
            txtExternPlayerCallString = new TextBox {Location = new Point(124, 120), Size = new Size(138, 20)};
            gbPlayback = new GroupBox {Location = new Point(290, 284), Size = new Size(270, 148), Text = "Wiedergabe"};
            gbPlayback.Controls.AddRange(new Control[] {Caption("Audio-Engine", 20), cbbAudioEngine, cbAudioPlayerInFront, cbUseExternPlayer, Caption("Programm", 94), txtExternPlayerFile,
                                                        Caption("Aufruf (%f = Datei)", 120), txtExternPlayerCallString});

            btOK = new Button {DialogResult = DialogResult.OK, Location = new Point(124, 409), Size = new Size(75, 23), Text = "OK", UseVisualStyleBackColor = true};
            btOK.Click += new EventHandler(btOK_Click);
            btCancel = new Button {DialogResult = DialogResult.Cancel, Location = new Point(207, 409), Size = new Size(75, 23), Text = "Abbrechen", UseVisualStyleBackColor = true};
            // Settings
            AcceptButton = btOK;
            CancelButton = btCancel;
            ClientSize = new Size(572, 444);
            Controls.AddRange(new Control[] {gbConnection, gbProgram, gbDownloads, gbPlayback, btOK, btCancel});
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Erweiterte Einstellungen";
        }
    }
}
