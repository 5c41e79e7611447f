/*
 * A Windows Forms playlist player that keeps the track list in Tracks and the rows in lbTracks in
 * step, so index i in one names the same track as row i in the other, and CurrentTrackPos points
 * into both. Tracks come in through AddTrack from file dialogs, folder scans, the saved playlist
 * file or other callers. PlayTrack stops the shared engine, fills the labels and cover on the UI
 * thread, starts playback and starts a background thread that updates the position bar once a
 * second. When the engine reports an end, OnSoundStopped may scrobble the track and moves on to
 * the next one. Non-local tracks (streams) are removed from the list when they are stopped or
 * left. Dragging rows reorders both lists and shifts CurrentTrackPos and the Previous/Next buttons
 * to match.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using LastUtility.Interfaces;
using System.Windows.Forms;
using LastUtility.Classes;
using LastUtility.Static;
using System.IO;
using LastUtility.LastFM;
using LastUtility;
using System.Threading;
using LastSharp.Classes.Controls;
using LastSharp.Classes.Static;
using LastSharp.Audio;
using System.Drawing;

namespace LastSharp.Forms {
    public class AudioPlayer : Form {
        #region Steuerelemente
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.ListBox lbTracks;
        private System.Windows.Forms.PictureBox pbImage;
        private System.Windows.Forms.TrackBar tbTrackPosition;
        private System.Windows.Forms.FlowLayoutPanel navBar;
        private System.Windows.Forms.Button btPrevious;
        private System.Windows.Forms.Button btStop;
        private System.Windows.Forms.Button btPause;
        private System.Windows.Forms.Button btPlay;
        private System.Windows.Forms.Button btNext;
        private System.Windows.Forms.Button btRemoveTrack;
        private System.Windows.Forms.Button btAddTrack;
        private System.Windows.Forms.Label lblArtist;
        private System.Windows.Forms.Label lblTrackTitle;
        private System.Windows.Forms.OpenFileDialog mp3OpenDialog;
        private LastSharp.Classes.Controls.VerticalProgressBar pbVolume;
        private System.Windows.Forms.ContextMenuStrip cmAudioPlayer;
        private System.Windows.Forms.ToolStripMenuItem tsiAddFile;
        private System.Windows.Forms.ToolStripMenuItem tsiAddFolder;
        private System.Windows.Forms.FolderBrowserDialog mp3FolderDialog;
        private System.Windows.Forms.ToolStripMenuItem tsiExport;
        private System.Windows.Forms.SaveFileDialog m3uSaveDialog;
        #endregion

        #region Variablen
        /// <summary>
        /// Static, so every AudioPlayer shares one engine and each constructor replaces it. It
        /// stays unset when the constructor returns early under Mono, and Exit, the button handlers
        /// and PlayTrack all call it without checking.
        /// </summary>
        public static IAudioPlayer PlayerEngine = null;
        /// <summary>
        /// Its order must match the rows of lbTracks, because every handler uses a list-box index
        /// directly as a playlist index.
        /// </summary>
        private IPlaylist<ILastFMTrack> Tracks = new BasicPlaylist<ILastFMTrack>("AudioPlayer");
        private ArrayList AddedFiles = new ArrayList();
        /// <summary>
        /// -1 means no current track; otherwise it indexes both Tracks and lbTracks.
        /// btRemoveTrack_Click resets it to -1 when the current row is removed.
        /// </summary>
        private int CurrentTrackPos = -1;
        /// <summary>
        /// Row under the mouse when a drag starts, or -1 if the press missed all rows;
        /// lbTracks_DragDrop reads it to know which track to move.
        /// </summary>
        private int DragStartPos = -1;
        /// <summary>
        /// Unix time in seconds when PlayTrack started the track; OnSoundStopped subtracts it to
        /// get the time played before deciding whether to scrobble.
        /// </summary>
        private int StartedPlayingTime = 0;
        /// <summary>
        /// The position-polling thread. PlayTrack aborts any live one before starting a new one, so
        /// at most one polls at a time from there.
        /// </summary>
        private Thread CurrentWatchingThread = null;

        /// <summary>
        /// False under Mono or when the engine setting is NONE; adding, removing and playing tracks
        /// then do nothing. After a failed IrrKlang start the setting is restored, so this stays
        /// true while the dummy engine runs.
        /// </summary>
        public static bool AudioPlayerWorking {
            get {
                return (!GlobalSettings.Mono && GlobalSettings.AudioEngine != AudioSettings.NONE);
            }
        }

        /// <summary>
        /// Null while CurrentTrackPos is -1; otherwise the playlist entry at that index.
        /// </summary>
        private ILastFMTrack CurrentTrack {
            get {
                if (CurrentTrackPos == -1) {
                    return null;
                }
                return Tracks.Get(CurrentTrackPos);
            }
        }

        public int PlaylistLength {
            get {
                return Tracks.Length;
            }
        }

        #endregion

        #region Konstruktor

        /// <summary>
        /// Builds the form and picks the engine from the settings: IrrKlang, DirectX, or a dummy
        /// for anything else. If the IrrKlang engine throws while being created, the setting is set
        /// to NONE for a moment so that the checks below fall through to the dummy engine. The
        /// setting is then restored.
        /// </summary>
        public AudioPlayer() {
            if (GlobalSettings.Mono) {
                return;
            }
            InitializeComponent();

            AudioSettings backup = GlobalSettings.AudioEngine;
            if (GlobalSettings.AudioEngine == AudioSettings.IRRKLANG) {
                try {
                    PlayerEngine = new IrrKlangAudioPlayer();
                } catch {
                    GlobalSettings.AudioEngine = AudioSettings.NONE;
                }
            }
            if (GlobalSettings.AudioEngine == AudioSettings.DIRECTX) {
                PlayerEngine = new DirectXAudioPlayer();
            }
            else if (GlobalSettings.AudioEngine != AudioSettings.IRRKLANG) {
                PlayerEngine = new DummyAudioPlayer();
                // Only the dummy engine gets this handler, which tells the user once the window is
                // shown that audio does not work.
                Shown += OnShown;
            }
            // Restores the user's choice, so a failed IrrKlang start does not change the saved
            // engine setting.
            GlobalSettings.AudioEngine = backup;
            if (PlayerEngine != null) {
                // Every end of playback reported by the engine goes to OnSoundStopped, which
                // scrobbles the track and advances the playlist.
                PlayerEngine.OnAudioPlayerEnding += new IAudioPlayerEndingHandler(OnSoundStopped);
            }
        }
        #endregion

        #region Freigabe und Layout

        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Layout and event wiring. navBar and tbTrackPosition start hidden until PlayTrack shows
        /// them, and btRemoveTrack starts disabled until AddTrack enables it. The placeholder label
        /// texts are replaced with translated ones in AudioPlayer_Load.
        /// </summary>
        private void InitializeComponent() {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AudioPlayer));
            this.lbTracks = new System.Windows.Forms.ListBox();
            this.pbImage = new System.Windows.Forms.PictureBox();
            this.tbTrackPosition = new System.Windows.Forms.TrackBar();
            this.navBar = new System.Windows.Forms.FlowLayoutPanel();
            this.btPrevious = new System.Windows.Forms.Button();
            this.btStop = new System.Windows.Forms.Button();
            this.btPause = new System.Windows.Forms.Button();
            this.btPlay = new System.Windows.Forms.Button();
            this.btNext = new System.Windows.Forms.Button();
            this.btRemoveTrack = new System.Windows.Forms.Button();
            this.btAddTrack = new System.Windows.Forms.Button();
            this.cmAudioPlayer = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.tsiAddFile = new System.Windows.Forms.ToolStripMenuItem();
            this.tsiAddFolder = new System.Windows.Forms.ToolStripMenuItem();
            this.tsiExport = new System.Windows.Forms.ToolStripMenuItem();
            this.lblArtist = new System.Windows.Forms.Label();
            this.lblTrackTitle = new System.Windows.Forms.Label();
            this.mp3OpenDialog = new System.Windows.Forms.OpenFileDialog();
            this.mp3FolderDialog = new System.Windows.Forms.FolderBrowserDialog();
            this.m3uSaveDialog = new System.Windows.Forms.SaveFileDialog();
            this.pbVolume = new LastSharp.Classes.Controls.VerticalProgressBar();
            ((System.ComponentModel.ISupportInitialize)(this.pbImage)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.tbTrackPosition)).BeginInit();
            this.navBar.SuspendLayout();
            this.cmAudioPlayer.SuspendLayout();
            this.SuspendLayout();
            // 
            // lbTracks
            // 
            this.lbTracks.AllowDrop = true;
            this.lbTracks.FormattingEnabled = true;
            this.lbTracks.Location = new System.Drawing.Point(412, 12);
            this.lbTracks.Name = "lbTracks";
            this.lbTracks.Size = new System.Drawing.Size(209, 108);
            this.lbTracks.TabIndex = 0;
            this.lbTracks.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.lbTracks_MouseDoubleClick);
            this.lbTracks.DragDrop += new System.Windows.Forms.DragEventHandler(this.lbTracks_DragDrop);
            this.lbTracks.MouseDown += new System.Windows.Forms.MouseEventHandler(this.lbTracks_MouseDown);
            this.lbTracks.DragEnter += new System.Windows.Forms.DragEventHandler(this.lbTracks_DragEnter);
            // 
            // pbImage
            // 
            this.pbImage.Image = ((System.Drawing.Image)(resources.GetObject("pbImage.Image")));
            this.pbImage.InitialImage = ((System.Drawing.Image)(resources.GetObject("pbImage.InitialImage")));
            this.pbImage.Location = new System.Drawing.Point(12, 12);
            this.pbImage.Name = "pbImage";
            this.pbImage.Size = new System.Drawing.Size(111, 108);
            this.pbImage.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pbImage.TabIndex = 1;
            this.pbImage.TabStop = false;
            // 
            // tbTrackPosition
            // 
            this.tbTrackPosition.Location = new System.Drawing.Point(129, 53);
            this.tbTrackPosition.Maximum = 100;
            this.tbTrackPosition.Name = "tbTrackPosition";
            this.tbTrackPosition.Size = new System.Drawing.Size(273, 45);
            this.tbTrackPosition.TabIndex = 3;
            this.tbTrackPosition.TickFrequency = 0;
            this.tbTrackPosition.TickStyle = System.Windows.Forms.TickStyle.None;
            this.tbTrackPosition.Visible = false;
            this.tbTrackPosition.Scroll += new System.EventHandler(this.tbTrackPosition_Scroll);
            // 
            // navBar
            // 
            this.navBar.Controls.Add(this.btPrevious);
            this.navBar.Controls.Add(this.btStop);
            this.navBar.Controls.Add(this.btPause);
            this.navBar.Controls.Add(this.btPlay);
            this.navBar.Controls.Add(this.btNext);
            this.navBar.Location = new System.Drawing.Point(143, 84);
            this.navBar.Name = "navBar";
            this.navBar.Size = new System.Drawing.Size(231, 34);
            this.navBar.TabIndex = 10;
            this.navBar.Visible = false;
            // 
            // btPrevious
            // 
            this.btPrevious.Font = new System.Drawing.Font("Microsoft Sans Serif", 6.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btPrevious.Location = new System.Drawing.Point(3, 3);
            this.btPrevious.Name = "btPrevious";
            this.btPrevious.Size = new System.Drawing.Size(40, 23);
            this.btPrevious.TabIndex = 10;
            this.btPrevious.Text = "<<";
            this.btPrevious.UseVisualStyleBackColor = true;
            this.btPrevious.Click += new System.EventHandler(this.btPrevious_Click);
            // 
            // btStop
            // 
            this.btStop.Font = new System.Drawing.Font("Microsoft Sans Serif", 6.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btStop.Location = new System.Drawing.Point(49, 3);
            this.btStop.Name = "btStop";
            this.btStop.Size = new System.Drawing.Size(40, 23);
            this.btStop.TabIndex = 11;
            this.btStop.Text = "Stop";
            this.btStop.UseVisualStyleBackColor = true;
            this.btStop.Click += new System.EventHandler(this.btStop_Click);
            // 
            // btPause
            // 
            this.btPause.Font = new System.Drawing.Font("Microsoft Sans Serif", 6.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btPause.Location = new System.Drawing.Point(95, 3);
            this.btPause.Name = "btPause";
            this.btPause.Size = new System.Drawing.Size(40, 23);
            this.btPause.TabIndex = 14;
            this.btPause.Text = "Pause";
            this.btPause.UseVisualStyleBackColor = true;
            this.btPause.Click += new System.EventHandler(this.btPause_Click);
            // 
            // btPlay
            // 
            this.btPlay.Font = new System.Drawing.Font("Microsoft Sans Serif", 6.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btPlay.Location = new System.Drawing.Point(141, 3);
            this.btPlay.Name = "btPlay";
            this.btPlay.Size = new System.Drawing.Size(40, 23);
            this.btPlay.TabIndex = 12;
            this.btPlay.Text = "Play";
            this.btPlay.UseVisualStyleBackColor = true;
            this.btPlay.Click += new System.EventHandler(this.btPlay_Click);
            // 
            // btNext
            // 
            this.btNext.Font = new System.Drawing.Font("Microsoft Sans Serif", 6.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btNext.Location = new System.Drawing.Point(187, 3);
            this.btNext.Name = "btNext";
            this.btNext.Size = new System.Drawing.Size(40, 23);
            this.btNext.TabIndex = 13;
            this.btNext.Text = ">>";
            this.btNext.UseVisualStyleBackColor = true;
            this.btNext.Click += new System.EventHandler(this.btNext_Click);
            // 
            // btRemoveTrack
            // 
            this.btRemoveTrack.Enabled = false;
            this.btRemoveTrack.Image = ((System.Drawing.Image)(resources.GetObject("btRemoveTrack.Image")));
            this.btRemoveTrack.Location = new System.Drawing.Point(627, 12);
            this.btRemoveTrack.Name = "btRemoveTrack";
            this.btRemoveTrack.Size = new System.Drawing.Size(27, 25);
            this.btRemoveTrack.TabIndex = 11;
            this.btRemoveTrack.UseVisualStyleBackColor = true;
            this.btRemoveTrack.Click += new System.EventHandler(this.btRemoveTrack_Click);
            // 
            // btAddTrack
            // 
            this.btAddTrack.ContextMenuStrip = this.cmAudioPlayer;
            this.btAddTrack.Image = ((System.Drawing.Image)(resources.GetObject("btAddTrack.Image")));
            this.btAddTrack.Location = new System.Drawing.Point(627, 43);
            this.btAddTrack.Name = "btAddTrack";
            this.btAddTrack.Size = new System.Drawing.Size(27, 25);
            this.btAddTrack.TabIndex = 13;
            this.btAddTrack.UseVisualStyleBackColor = true;
            this.btAddTrack.Click += new System.EventHandler(this.btAddTrack_Click);
            // 
            // cmAudioPlayer
            // 
            this.cmAudioPlayer.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsiAddFile,
            this.tsiAddFolder,
            this.tsiExport});
            this.cmAudioPlayer.Name = "cmAudioPlayer";
            this.cmAudioPlayer.Size = new System.Drawing.Size(190, 92);
            // 
            // tsiAddFile
            // 
            this.tsiAddFile.Name = "tsiAddFile";
            this.tsiAddFile.Size = new System.Drawing.Size(189, 22);
            this.tsiAddFile.Text = "Datei hinzufügen...";
            this.tsiAddFile.Click += new System.EventHandler(this.tsiAddFile_Click);
            // 
            // tsiAddFolder
            // 
            this.tsiAddFolder.Name = "tsiAddFolder";
            this.tsiAddFolder.Size = new System.Drawing.Size(189, 22);
            this.tsiAddFolder.Text = "Ordner hinzufügen...";
            this.tsiAddFolder.Click += new System.EventHandler(this.tsiAddFolder_Click);
            // 
            // tsiExport
            // 
            this.tsiExport.Name = "tsiExport";
            this.tsiExport.Size = new System.Drawing.Size(189, 22);
            this.tsiExport.Text = "Als M3U exportieren...";
            this.tsiExport.Click += new System.EventHandler(this.tsiExport_Click);
            // 
            // lblArtist
            // 
            this.lblArtist.AutoSize = true;
            this.lblArtist.Location = new System.Drawing.Point(134, 35);
            this.lblArtist.Name = "lblArtist";
            this.lblArtist.Size = new System.Drawing.Size(162, 13);
            this.lblArtist.TabIndex = 15;
            this.lblArtist.Text = " oder öffnen Sie eine Musikdatei!";
            this.lblArtist.UseMnemonic = false;
            // 
            // lblTrackTitle
            // 
            this.lblTrackTitle.AutoSize = true;
            this.lblTrackTitle.Font = new System.Drawing.Font("Microsoft Sans Serif", 11.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblTrackTitle.Location = new System.Drawing.Point(134, 12);
            this.lblTrackTitle.Name = "lblTrackTitle";
            this.lblTrackTitle.Size = new System.Drawing.Size(190, 18);
            this.lblTrackTitle.TabIndex = 14;
            this.lblTrackTitle.Text = "Wählen Sie einen Titel...";
            this.lblTrackTitle.UseMnemonic = false;
            // 
            // mp3OpenDialog
            // 
            this.mp3OpenDialog.DefaultExt = "mp3";
            this.mp3OpenDialog.Filter = "MP3|*.mp3";
            this.mp3OpenDialog.Multiselect = true;
            this.mp3OpenDialog.Title = "MP3";
            // 
            // m3uSaveDialog
            // 
            this.m3uSaveDialog.DefaultExt = "m3u";
            this.m3uSaveDialog.Filter = "M3U|*.m3u";
            // 
            // pbVolume
            // 
            this.pbVolume.Location = new System.Drawing.Point(627, 74);
            this.pbVolume.Name = "pbVolume";
            this.pbVolume.Size = new System.Drawing.Size(27, 46);
            this.pbVolume.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            this.pbVolume.TabIndex = 16;
            this.pbVolume.Value = 50;
            this.pbVolume.Click += new System.EventHandler(this.pbVolume_Click);
            // 
            // AudioPlayer
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(658, 130);
            this.Controls.Add(this.pbVolume);
            this.Controls.Add(this.lbTracks);
            this.Controls.Add(this.btAddTrack);
            this.Controls.Add(this.btRemoveTrack);
            this.Controls.Add(this.navBar);
            this.Controls.Add(this.pbImage);
            this.Controls.Add(this.tbTrackPosition);
            this.Controls.Add(this.lblArtist);
            this.Controls.Add(this.lblTrackTitle);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "AudioPlayer";
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "AudioPlayer";
            this.TopMost = true;
            this.Load += new System.EventHandler(this.AudioPlayer_Load);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.AudioPlayer_FormClosing);
            ((System.ComponentModel.ISupportInitialize)(this.pbImage)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.tbTrackPosition)).EndInit();
            this.navBar.ResumeLayout(false);
            this.cmAudioPlayer.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        #region Ausrichten

        /// <summary>
        /// Places this window 100 pixels right of and below the given form's top-left corner; a
        /// form at (50, 40) puts it at (150, 140).
        /// </summary>
        public void Align(Form alignTo) {
            this.Top = alignTo.Top + 100;
            this.Left = alignTo.Left + 100;
        }

        #endregion

        #region Beenden

        /// <summary>
        /// Stops all engine output, kills the polling thread and closes every open internet stream.
        /// It expects PlayerEngine to be set.
        /// </summary>
        public void Exit() {
            PlayerEngine.StopAll();
            if (CurrentWatchingThread != null) {
                CurrentWatchingThread.Abort();
            }
            StreamFileFactory.CloseAllInternetStreams();
        }

        /// <summary>
        /// Hooked up only for the dummy engine; the type check repeats that condition.
        /// </summary>
        public void OnShown(object sender, EventArgs e) {
            if (PlayerEngine is DummyAudioPlayer) {
                MessageBox.Show(LanguageManager.M("AudioPlayerNotWorking"), LanguageManager.M("AudioPlayer"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        #endregion

        #region Speichern und Laden

        /// <summary>
        /// Speichert die aktuelle Playliste für das spätere Laden
        /// </summary>
        public void SavePlaylist() {
            // Writes one track path per line to .lib/audio under the startup directory.
            // FileMode.Create replaces any earlier list, and every error is swallowed.
            // LoadPlaylist reads the same file back.
            try {
                if (!Directory.Exists(GlobalSettings.StartupDirectory + @".lib/")) {
                    Directory.CreateDirectory(GlobalSettings.StartupDirectory + @".lib/");
                }
                FileStream fs = new FileStream(GlobalSettings.StartupDirectory + @".lib/audio", FileMode.Create);
                StreamWriter w = new StreamWriter(fs);
                try {
                    for (int i = 0; i < Tracks.Length; i++) {
                        ILastFMTrack track = Tracks.Get(i);
                        w.WriteLine(track.Path);
                    }
                }
                catch {

                }
                finally {
                    // Closing the writer also closes the underlying FileStream.
                    w.Close();
                }
            }
            catch { }
        }

        /// <summary>
        /// Lädt eine gespeicherte Playliste
        /// </summary>
        public void LoadPlaylist() {
            // Reads .lib/audio line by line and feeds each path to AddTrack(string). That overload
            // returns -1 for paths that are not existing files, so such lines add nothing. Nothing
            // happens if the file is absent.
            try {
                if (!File.Exists(GlobalSettings.StartupDirectory + @".lib/audio")) {
                    return;
                }
                FileStream fs = new FileStream(GlobalSettings.StartupDirectory + @".lib/audio", FileMode.Open);
                StreamReader r = new StreamReader(fs);
                try {
                    while (!r.EndOfStream) {
                        string file = r.ReadLine();
                        // A file that can't be read is logged and skipped; the others still load.
                        try { AddTrack(file); } catch (Exception ex) { Log.DumpException("AudioPlayer.LoadPlaylist", ex, file); }
                    }
                }
                catch {

                }
                finally {
                    r.Close();
                }
            }
            catch { }
        }

        #endregion

        #region Playlist-Funktionen

        /// <summary>
        /// Linear search that compares each track's Path exactly; it returns the first matching
        /// index or -1. An empty list gives -1.
        /// </summary>
        private int Contains(string filename) {
            for (int i = 0; i < PlaylistLength; i++) {
                ILastFMTrack tr = Tracks.Get(i);
                if (tr.Path == filename) {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Returns the track's playlist index, or -1 when the player is disabled. For a duplicate
        /// it selects the existing row and returns its index, which is the value of the assignment.
        /// New tracks are appended to both lists. The list-box change goes through Invoke so
        /// callers on other threads can use this method.
        /// </summary>
        public int AddTrack(ILastFMTrack tr) {
            if (!AudioPlayerWorking)
                return -1;
            int idx = Contains(tr.IsLocal ? tr.Path : tr.WebUri);
            if (idx >= 0) {
                return lbTracks.SelectedIndex = idx;
            }
            Tracks.Add(tr);
            this.Invoke((MethodInvoker)delegate() {
                lbTracks.Items.Add(tr.Artist + " - " + tr.Title + " (" + tr.DurationString + ")");
            });
            ThreadSafe.Enable(btRemoveTrack, true);
            // A new track always lands after the current one, so Next becomes usable. For example,
            // with 3 tracks and track 2 playing, the fourth track is added at index 3 and Next is
            // enabled.
            if (CurrentTrackPos >= 0) {
                ThreadSafe.Enable(btNext, true);
            }
            return Tracks.Length - 1;
        }

        /// <summary>
        /// Fügt einen lokalen Song in die Playlist ein!
        /// </summary>
        public int AddTrack(string f) {
            // Returns -1 for paths that do not exist as files. Existing files are wrapped in a
            // Track and added through the other overload, so an already listed path only selects
            // its row.
            if (!File.Exists(f)) {
                return -1;
            }
            int idx = Contains(f);
            if (idx >= 0) {
                return lbTracks.SelectedIndex = idx;
            }
            return AddTrack(new Track(f));
        }

        /// <summary>
        /// Ignores indexes out of range. Unlike btRemoveTrack_Click, it leaves CurrentTrackPos, the
        /// buttons and the labels unchanged.
        /// </summary>
        public void RemoveTrack(int pos) {
            if (pos < Tracks.Length && pos >= 0) {
                Tracks.RemoveAt(pos);
                lbTracks.Items.RemoveAt(pos);
                if (pos < AddedFiles.Count) {
                    AddedFiles.RemoveAt(pos);
                }
            }
        }
        #region Abspielen
        public void PlayTrack(int pos) {
            if (!AudioPlayerWorking) {
                return;
            }
            // A request for the track that is already playing is ignored, so a double-click does
            // not restart it.
            if (this.CurrentTrackPos == pos && PlayerEngine.IsPlaying) {
                return;
            }
            // Stops the engine whether it is playing or paused, so only one track sounds at a
            // time.
            if (PlayerEngine.IsPlaying || (PlayerEngine.CurrentTrack != null && PlayerEngine.CurrentTrack.IsPaused)) {
                PlayerEngine.StopAll();
            }
            // Leaving a stream removes it from the list, so a target below it moves up one slot.
            // For example, with a stream at 2 and pos 4, the track wanted is now at 3.
            if (CurrentTrackIsStream()) {
                if (CurrentTrackPos < pos) {
                    pos--;
                }
                ClearInternetStreams();
            }
            // Every playlist entry is expected to be a Track here; the later fields and the cast
            // in tsiExport_Click rely on it.
            Track tr = (Track)Tracks.Get(pos);
            if (tr.IsLocal && !File.Exists(tr.Path)) {
                MessageBox.Show(LanguageManager.M("Die Datei existiert nicht") + "!", LanguageManager.M("Fehler"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }
            if (GlobalSettings.ScrobbleAfterPlay) {
                GlobalSettings.LastFM.NowPlayingAsync(tr);
            }
            this.Invoke((MethodInvoker)delegate() {
                lbTracks.SelectedIndex = pos;
                // Titles longer than 21 characters are cut to their first 21 plus "...". A
                // 30-character title shows 21 characters, the ellipsis and the duration.
                lblTrackTitle.Text = tr.Title.Length > 21 ? tr.Title.Substring(0, 21) + "... (" + tr.DurationString + ")" : tr.Title + " (" + tr.DurationString + ")";
                string art = tr.Artist + " / " + LanguageManager.M("Album") + ": " + tr.Album;
                // The artist/album line is cut at 50 characters, with "..." after it.
                lblArtist.Text = art.Length > 50 ? art.Substring(0, 50) + "..." : art;
                if (tr.ImagePath.StartsWith("http://")) {
                    pbImage.ImageLocation = tr.ImagePath;
                }
                else if (tr.Cover != null) {
                    pbImage.Image = tr.Cover;
                }
                else {
                    pbImage.Image = pbImage.InitialImage;
                }
            });

            // Kills the old poller before CurrentTrackPos changes, so it does not keep writing
            // into the bar for the new track.
            if (CurrentWatchingThread != null && CurrentWatchingThread.IsAlive) {
                CurrentWatchingThread.Abort();
            }
            CurrentTrackPos = pos;
            StartedPlayingTime = Utilities.UnixTimestamp();
            ThreadSafe.Visible(navBar, true);
            // Previous is enabled from index 1 on, and Next only below the last index. With 5
            // tracks, pos 4 disables Next.
            ThreadSafe.Enable(btPrevious, (pos >= 1));
            ThreadSafe.Enable(btNext, (pos < Tracks.Length - 1));
            ThreadSafe.Enable(btPlay, false);
            ThreadSafe.Enable(btStop, true);
            ThreadSafe.Enable(btPause, true);
            ThreadSafe.Visible(tbTrackPosition, true);
            // Seeking is offered only for local files.
            ThreadSafe.Enable(tbTrackPosition, tr.IsLocal);
            this.Invoke((MethodInvoker)delegate() {
                this.Text = tr.Artist + " - " + tr.Title;
            });
            PlayerEngine.Play(tr.IsLocal ? tr.Path : tr.WebUri);
            // The volume bar's 0–100 value becomes the engine's 0.0–1.0 scale, and it is applied
            // after Play so each new track starts at the current setting.
            PlayerEngine.Volume(this.pbVolume.Value / 100.0);
            CurrentWatchingThread = new Thread(this.WatchPlayPosition);
            CurrentWatchingThread.Start();
        }

        /// <summary>
        /// Runs on its own thread and touches controls only through Invoke. It returns at once if
        /// nothing is playing. The bar works in whole seconds: a 215,400 ms track gets Maximum 215.
        /// </summary>
        private void WatchPlayPosition() {
            if (!PlayerEngine.IsPlaying)
                return;
            int tm = 0, tv = -15;
            this.Invoke((MethodInvoker)delegate() {
                tm = tbTrackPosition.Maximum = Convert.ToInt32(Math.Round(CurrentTrack.Duration / 1000.0));
            });
            // Polls once a second until the engine's track finishes or is gone. Each position is
            // capped at Maximum, and exceptions inside the loop are swallowed so polling
            // continues.
            while (PlayerEngine.CurrentTrack != null && !PlayerEngine.CurrentTrack.IsFinished) {
                try {
                    this.Invoke((MethodInvoker)delegate() {
                        tv = tbTrackPosition.Value = Math.Min(tbTrackPosition.Maximum, Convert.ToInt32(Math.Round(PlayerEngine.CurrentTrack.Position / 1000.0)));
                    });
                    // A stream whose position reaches its length is stopped by hand. Stopping
                    // removes the stream from the list, so posi then names the track that followed
                    // it, and that track is played if it exists.
                    if (tv == tm && CurrentTrackIsStream()) {
                        this.Invoke((MethodInvoker)delegate() {
                            int posi = this.CurrentTrackPos;
                            this.btStop_Click(btStop, new EventArgs());
                            if (posi < this.Tracks.Length) {
                                this.PlayTrack(posi);
                            }
                        });
                    }
                    Thread.Sleep(1000);
                }
                catch {
                }
            }
        }

        /// <summary>
        /// Wird aufgerufen, wenn der Sound endet
        /// </summary>
        public void OnSoundStopped(IAudioTrack track, bool Finished) {
            // Acts when a track finishes or when the current track is a stream.
            if (Finished || CurrentTrackIsStream()) {
                if (CurrentTrackPos >= 0 && CurrentTrackPos < Tracks.Length) {
                    int timelen = Utilities.UnixTimestamp() - StartedPlayingTime;
                    ILastFMTrack t = CurrentTrack;
                    // Scrobbles only if Last.fm allows it, scrobbling is enabled and more than 30
                    // seconds were played. Beyond that the play must last over 4 minutes or over
                    // half the track; Duration / 2000 is half the length in seconds. For a 200,000
                    // ms track, 120 s played scrobbles and 90 s does not.
                    if (GlobalSettings.LastFM != null && GlobalSettings.LastFM.MayScrobble && GlobalSettings.ScrobbleAfterPlay && timelen > 30) {
                        if (timelen > 4 * 60 || timelen > t.Duration / 2000) {
                            GlobalSettings.LastFM.ScrobbleAsync(t);
                        }
                    }
                    StartedPlayingTime = 0;
                }
                // Advances to the next track if there is one. Otherwise the buttons are reset to
                // the stopped state.
                if (CurrentTrackPos < Tracks.Length - 1) {
                    this.Invoke((MethodInvoker)delegate() {
                        lbTracks.SelectedIndex = CurrentTrackPos + 1;
                    });
                    PlayTrack(CurrentTrackPos + 1);
                    return;
                }
                this.Invoke((MethodInvoker)delegate() {
                    btStop.Enabled = false;
                    btPlay.Enabled = true;
                    btPause.Enabled = false;
                    tbTrackPosition.Enabled = false;
                    tbTrackPosition.Value = 0;
                });
            }
        }

        /// <summary>
        /// Does nothing unless the current track is a stream. For a stream it closes all internet
        /// streams and removes the current row through btRemoveTrack_Click, which sets
        /// CurrentTrackPos to -1.
        /// </summary>
        private void ClearInternetStreams() {
            if (CurrentTrackPos < 0 || CurrentTrackPos >= Tracks.Length) {
                return;
            }
            if (CurrentTrackIsStream()) {
                StreamFileFactory.CloseAllInternetStreams();
                this.Invoke((MethodInvoker)delegate() {
                    lbTracks.SelectedIndex = CurrentTrackPos;
                    btRemoveTrack_Click(btRemoveTrack, new EventArgs());
                    while (CurrentTrackPos >= 0) {
                        Thread.Sleep(300);
                    }
                });
            }
        }

        /// <summary>
        /// False while no valid track is current; otherwise true for any non-local track.
        /// </summary>
        public bool CurrentTrackIsStream() {
            if (CurrentTrackPos < 0 || CurrentTrackPos >= Tracks.Length)
                return false;

            return !CurrentTrack.IsLocal;
        }

        #endregion

        #endregion

        #region Ereignisse der Form

        /// <summary>
        /// Closing only hides the window, so the playlist and engine survive; Exit is what stops
        /// playback.
        /// </summary>
        private void AudioPlayer_FormClosing(object sender, FormClosingEventArgs e) {
            this.Hide();
            e.Cancel = true;
        }

        #endregion

        #region Events
        private void lbTracks_MouseDoubleClick(object sender, MouseEventArgs e) {
            int cur = lbTracks.SelectedIndex;
            if (cur < 0 || cur >= Tracks.Length) {
                return;
            }
            if (Tracks.Get(cur).Path.StartsWith("http://")) {
                return;
            }
            if (lbTracks.Items.Count > 0 && cur >= 0) {
                PlayTrack(cur);
            }
        }

        /// <summary>
        /// The bar counts seconds, and the engine takes milliseconds.
        /// </summary>
        private void tbTrackPosition_Scroll(object sender, EventArgs e) {
            if (PlayerEngine.CurrentTrack != null) {
                PlayerEngine.SetPosition(tbTrackPosition.Value * 1000);
            }
        }

        /// <summary>
        /// PlayTrack disables Previous at index 0 and Next at the last index, which keeps these ±1
        /// steps inside the list.
        /// </summary>
        private void btPrevious_Click(object sender, EventArgs e) {
            PlayTrack(CurrentTrackPos - 1);
        }

        private void btNext_Click(object sender, EventArgs e) {
            PlayTrack(CurrentTrackPos + 1);
        }

        /// <summary>
        /// Acts only while something is playing. A stream is removed from the list here through
        /// ClearInternetStreams.
        /// </summary>
        private void btStop_Click(object sender, EventArgs e) {
            if (PlayerEngine.IsPlaying) {
                PlayerEngine.Stop();
                ClearInternetStreams();
                tbTrackPosition.Value = 0;
                btPlay.Enabled = true;
                btPause.Enabled = false;
                btStop.Enabled = false;
                tbTrackPosition.Enabled = false;
            }
        }
        /// <summary>
        /// Stoppt vom leinen Programm aus
        /// </summary>
        public void Stop() {
            btStop_Click(btStop, new EventArgs());
        }

        /// <summary>
        /// While paused, Stop is disabled; Play resumes.
        /// </summary>
        private void btPause_Click(object sender, EventArgs e) {
            if (PlayerEngine.IsPlaying) {
                PlayerEngine.Pause();
                btPlay.Enabled = true;
                btPause.Enabled = false;
                btStop.Enabled = false;
            }
        }

        /// <summary>
        /// Assumes a current track exists, since it reads CurrentTrack and the engine's track.
        /// </summary>
        private void btPlay_Click(object sender, EventArgs e) {
            if (!PlayerEngine.IsPlaying) {
                btStop.Enabled = true;
                btPause.Enabled = true;
                btPlay.Enabled = false;
                tbTrackPosition.Enabled = this.CurrentTrack.IsLocal;
                // A finished track is replayed from the start through PlayTrack, which starts its
                // watcher; a paused one is resumed, and its watcher still runs.
                if (PlayerEngine.CurrentTrack.IsFinished) {
                    PlayTrack(CurrentTrackPos);
                }
                else {
                    PlayerEngine.Resume();
                }
                // The poller ends when its track finishes or when it starts with nothing playing,
                // so a resumed or replayed track may need a new one.
                if (CurrentWatchingThread == null || !CurrentWatchingThread.IsAlive) {
                    CurrentWatchingThread = new Thread(this.WatchPlayPosition);
                    CurrentWatchingThread.Start();
                }
            }
        }

        /// <summary>
        /// Removes the selected row. Removing the current track stops the engine, closes the
        /// streams and resets the window to its empty state.
        /// </summary>
        private void btRemoveTrack_Click(object sender, EventArgs e) {
            if (!AudioPlayerWorking) {
                return;
            }
            if (lbTracks.SelectedIndex >= 0 && lbTracks.SelectedIndex < lbTracks.Items.Count) {
                int id = lbTracks.SelectedIndex;

                if (id == CurrentTrackPos) {
                    this.Text = "AudioPlayer";
                    StreamFileFactory.CloseAllInternetStreams();

                    CurrentTrackPos = -1;
                    PlayerEngine.Stop();
                    navBar.Hide();
                    tbTrackPosition.Value = 0;
                    tbTrackPosition.Hide();
                    lblTrackTitle.Text = LanguageManager.M("Wählen Sie einen Titel");
                    lblArtist.Text = " " + LanguageManager.M("oder öffnen Sie eine Musikdatei") + "!";
                    pbImage.Image = pbImage.InitialImage;
                }
                lbTracks.Items.RemoveAt(id);
                if (lbTracks.Items.Count > 0) {
                    // The selection stays at the same index, or moves up one if the last row was
                    // removed. With 3 rows, removing index 2 selects 1.
                    if (id == lbTracks.Items.Count) {
                        lbTracks.SelectedIndex = id - 1;
                    } else {
                        lbTracks.SelectedIndex = id;
                    }
                }
                Tracks.RemoveAt(id);
                // Removing a row above the current one shifts the current track up one index.
                if (id < CurrentTrackPos) {
                    CurrentTrackPos--;
                }
                if (lbTracks.Items.Count < 1) {
                    btRemoveTrack.Enabled = false;
                }
            }
        }

        /// <summary>
        /// The add button opens its context menu at the mouse with file, folder and export choices.
        /// </summary>
        private void btAddTrack_Click(object sender, EventArgs e) {
            if (!AudioPlayerWorking) {
                return;
            }
            btAddTrack.ContextMenuStrip.Show(MousePosition);
        }

        /// <summary>
        /// Each chosen file goes through AddTrack(string), which skips duplicates and missing
        /// files.
        /// </summary>
        private void AddFiles()
        {
            DialogResult dres = mp3OpenDialog.ShowDialog();
            if (dres == DialogResult.OK)
            {
                string[] files = mp3OpenDialog.FileNames;
                foreach (string file in files)
                {
                    AddTrack(file);
                }
            }
        }

        /// <summary>
        /// A null argument asks for a folder first and then recurses into it. Files are matched on
        /// a name ending in lower-case ".mp3", and subfolders are scanned to any depth.
        /// </summary>
        private void AddFolder(DirectoryInfo dir)
        {
            if (dir == null)
            {
                DialogResult dres = mp3FolderDialog.ShowDialog();
                if (dres == DialogResult.OK)
                {
                    AddFolder(new DirectoryInfo(mp3FolderDialog.SelectedPath));
                }
                return;
            }
            foreach (FileInfo file in dir.GetFiles())
            {
                if (file.FullName.EndsWith(".mp3"))
                {
                    AddTrack(file.FullName);
                }
            }
            foreach (DirectoryInfo subdir in dir.GetDirectories())
            {
                AddFolder(subdir);
            }
        }

        /// <summary>
        /// Replaces the designer placeholders with translated texts and translates the context
        /// menu.
        /// </summary>
        private void AudioPlayer_Load(object sender, EventArgs e) {
            lblTrackTitle.Text = LanguageManager.M("Wählen Sie einen Titel");
            lblArtist.Text = " " + LanguageManager.M("oder öffnen Sie eine Musikdatei") + "!";
            LanguageManager.L(cmAudioPlayer);
        }

        #endregion

        /// <summary>
        /// Sets the volume from where the bar was clicked: the top is full volume and the bottom is
        /// silence. With height 46, a click at y = 23 gives 0.5 and a bar value of 50.
        /// </summary>
        private void pbVolume_Click(object sender, EventArgs e) {
            Point pos = pbVolume.PointToClient(MousePosition);
            double rel = 1.0 - ((double)pos.Y / pbVolume.Height);
            pbVolume.Value = Convert.ToInt32(Math.Round(rel * 100.0));
            PlayerEngine.Volume(rel);
        }

        private void tsiAddFile_Click(object sender, EventArgs e) {
            AddFiles();
        }

        private void tsiAddFolder_Click(object sender, EventArgs e) {
            AddFolder(null);
        }

        /// <summary>
        /// The dialog's file name is cleared so no earlier name is suggested. Backslashes become
        /// slashes before the directory and name are split.
        /// </summary>
        private void tsiExport_Click(object sender, EventArgs e) {
            m3uSaveDialog.FileName = "";
            DialogResult dres = m3uSaveDialog.ShowDialog();
            if (dres != DialogResult.OK) {
                return;
            }
            FileInfo fi = new FileInfo(m3uSaveDialog.FileName.Replace("\\", "/"));
            // AddToM3U appends; the exported list replaces the file the dialog chose.
            fi.Delete();
            for (int i = 0; i < Tracks.Length; i++) {
                Track t = (Track)Tracks.Get(i);
                t.AddToM3U(fi.DirectoryName + "/", fi.Name, false);
            }
        }

        private void lbTracks_MouseDown(object sender, MouseEventArgs e) {
            if (((ListBox)sender).Items.Count == 0)
                return;
            // Records the pressed row for lbTracks_DragDrop.
            int index = DragStartPos = ((ListBox)sender).IndexFromPoint(e.X, e.Y);
            if (index < 0)
                return;
            string s = ((ListBox)sender).Items[index].ToString();
            if (e.Button == MouseButtons.Left && e.Clicks <= 1) {
                // DoDragDrop blocks until the drop finishes. If the drop inserted the copy above
                // the dragged row, the original is now at index + 1; otherwise it is still at
                // index. Either way the original row is removed afterwards, unless nothing took
                // the drop.
                if (this.DoDragDrop(s, DragDropEffects.Move) == DragDropEffects.None)
                    return;
                if (s == ((ListBox)sender).Items[index].ToString()) {
                    ((ListBox)sender).Items.RemoveAt(index);
                    this.DragStartPos = index;
                }
                else {
                    ((ListBox)sender).Items.RemoveAt(index + 1);
                    this.DragStartPos = index;
                }
            }
        }

        /// <summary>
        /// Only text drags, which are what MouseDown starts, are accepted, and always as a move.
        /// </summary>
        private void lbTracks_DragEnter(object sender, DragEventArgs e) {
            if (e.Data.GetDataPresent(DataFormats.Text))
                e.Effect = DragDropEffects.Move;
            else
                e.Effect = DragDropEffects.None;
        }

        /// <summary>
        /// Moves the dragged track in Tracks directly, while in the list box the copy is inserted
        /// here and the original row is removed by lbTracks_MouseDown afterwards. When dropping
        /// lower, the copy goes one slot further down because the original still sits above it. For
        /// example, rows A B C D with B dragged onto D become A B C D B, then A C D B, and Tracks
        /// becomes A C D B.
        /// </summary>
        private void lbTracks_DragDrop(object sender, DragEventArgs e) {
            if (e.Data.GetDataPresent(DataFormats.StringFormat)) {
                ILastFMTrack tr = this.Tracks.Get(this.DragStartPos);
                this.Tracks.RemoveAt(this.DragStartPos);
                string s = (string)e.Data.GetData(DataFormats.StringFormat);
                int idx = ((ListBox)sender).IndexFromPoint(((ListBox)sender).PointToClient(new Point(e.X, e.Y)));
                if (idx > -1) {
                    if (idx > this.DragStartPos)
                        ((ListBox)sender).Items.Insert(idx + 1, s);
                    else
                        ((ListBox)sender).Items.Insert(idx, s);
                    this.Tracks.Insert(idx, tr);
                    // The playing track itself moved: its new index is idx, and the buttons follow
                    // its new place.
                    if (this.DragStartPos == this.CurrentTrackPos) {
                        if (idx == 0) {
                            btPrevious.Enabled = false;
                            if (this.Tracks.Length > 1)
                                btNext.Enabled = true;
                        }
                        else {
                            btPrevious.Enabled = true;
                            btNext.Enabled = !(idx == this.Tracks.Length - 1);
                        }
                        this.CurrentTrackPos = idx;
                    }
                    else if (this.DragStartPos < this.CurrentTrackPos && idx >= this.CurrentTrackPos) {
                        if (this.CurrentTrackPos == this.Tracks.Length - 1) {
                            btNext.Enabled = true;
                        }
                        this.CurrentTrackPos--;
                        btPrevious.Enabled = !(this.CurrentTrackPos == 0);
                    }
                    else if (this.DragStartPos > this.CurrentTrackPos && idx <= this.CurrentTrackPos) {
                        if (this.CurrentTrackPos == 0)
                            btPrevious.Enabled = true;
                        this.CurrentTrackPos++;
                        btNext.Enabled = !(this.CurrentTrackPos == this.Tracks.Length - 1);
                    }
                }
                else {
                    ((ListBox)sender).Items.Add(s);
                    this.Tracks.Add(tr);
                    if (this.DragStartPos == this.CurrentTrackPos) {
                        this.CurrentTrackPos = this.Tracks.Length - 1;
                        btNext.Enabled = false;
                    }
                    else {
                        // Only a track dragged from above the current one lowers CurrentTrackPos;
                        // one from below it leaves the current track in its slot.
                        if (this.DragStartPos < this.CurrentTrackPos) {
                            this.CurrentTrackPos--;
                            btNext.Enabled = true;
                            btPrevious.Enabled = !(this.CurrentTrackPos == 0);
                        }
                    }
                }
            }
        }
    }
}
