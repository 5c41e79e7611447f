using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using LastSharp.Audio;
using LastUtility.Interfaces;
using LastUtility.LastFmAPI;
using LastUtility.SettingsContainer;

namespace LastSharp.Classes.Static {
    /// <summary>
    /// The program's settings, read from and saved to the chosen settings file (plain XML with
    /// one element per setting), and the session with Last.fm.
    /// </summary>
    public static class GlobalSettings {
        #region Feste Werte
        public static readonly String LastSharpVersion = "1.3";
        public static readonly String LastSharpAdditional = "";
        public static readonly String LastFMClientVersion = "1.5.4";
        public static readonly String LastFMClientVersionString = "Last.fm Client " + LastFMClientVersion + " (LastSharp " + LastSharpVersion + ")";
        public static Boolean Mono = Type.GetType("Mono.Runtime") != null;

        public static String StartupDirectory = "";
        /// <summary>The file below "settings/"; "/s NAME" chooses another.</summary>
        public static String SettingsFile = "settings.xml";
        public static ILastFM LastFM = null;
        #endregion

        #region Einstellungen
        public static String Username { get; set; } = "";
        public static String Password { get; set; } = "";
        public static String Station { get; set; } = "";
        public static TuneInSettings TuneInSetting { get; set; } = TuneInSettings.GLOBALTAG;
        public static FilterSettings FilterSetting { get; set; } = FilterSettings.OFF;
        public static String FilterString { get; set; } = "";
        public static Boolean UseFilter { get; set; } = false;
        public static Boolean ContinueDownloading { get; set; } = false;
        public static Boolean ReloadPlaylist { get; set; } = false;
        public static Boolean PlayAfterDownload { get; set; } = false;
        public static Boolean ScrobbleAfterPlay { get; set; } = true;
        public static Boolean ScrobbleAfterDownload { get; set; } = false;
        public static Boolean ShowStreamWarning { get; set; } = true;
        public static String ProxyHost { get; set; } = "";
        public static String ProxyUsername { get; set; } = "";
        public static String ProxyPassword { get; set; } = "";
        public static Boolean ResolveMP3 { get; set; } = false;
        public static Boolean RadioAPI { get; set; } = true;
        public static int TuneInPause { get; set; } = 1000;
        public static int PlaylistItemNumber { get; set; } = 30;
        public static Boolean CheckForUpdate { get; set; } = true;
        public static Boolean NormalizeFiles { get; set; } = false;
        public static String NormalizeParameters { get; set; } = "-r -k";
        public static Boolean SaveCovers { get; set; } = true;
        public static String CoverFilename { get; set; } = "cover.jpg";
        public static Boolean RememberDownloads { get; set; } = true;
        public static Boolean CreateM3UPlaylists { get; set; } = false;
        public static Boolean UseExternPlayer { get; set; } = false;
        public static String ExternPlayerFile { get; set; } = "";
        public static String ExternPlayerCallString { get; set; } = "%f";
        public static Boolean TrackNumberInFilename { get; set; } = false;
        public static Boolean ArtistInFilename { get; set; } = true;
        public static Boolean AlbumInFilename { get; set; } = false;
        public static int DirectoryDepthLevel { get; set; } = 1;
        public static Boolean AudioPlayerInFront { get; set; } = true;
        public static AudioSettings AudioEngine { get; set; } = AudioSettings.IRRKLANG;
        public static Boolean MinimizeToTaskBar { get; set; } = false;
        public static String MusicDirectory { get; set; } = "";
        /// <summary>Name of the language file in "lang/".</summary>
        public static String Language { get; set; } = "de";

        public static String LastFMAddress {
            get { return LastAPI.Address; }
            set { LastAPI.Address = value; }
        }
        #endregion

        public static String SettingsPath {
            get { return StartupDirectory + "settings/" + SettingsFile; }
        }

        /// <summary>The settings are the public static properties with a setter.</summary>
        private static System.Reflection.PropertyInfo[] Settings {
            get { return typeof(GlobalSettings).GetProperties().Where(p => p.CanWrite).ToArray(); }
        }

        /// <summary>Reads the settings file; without one the defaults stay.</summary>
        public static void LoadSettings() {
            if (!File.Exists(SettingsPath))
                return;

            var root = XElement.Load(SettingsPath);

            foreach (var p in Settings) {
                var e = root.Element(p.Name);
                if (e == null) continue;

                try {
                    p.SetValue(null, p.PropertyType.IsEnum ? Enum.Parse(p.PropertyType, e.Value) : Convert.ChangeType(e.Value, p.PropertyType));
                } catch {}
            }
        }

        public static void SaveSettings() {
            Directory.CreateDirectory(StartupDirectory + "settings/");
            new XElement("settings", Settings.Select(p => new XElement(p.Name, p.GetValue(null)))).Save(SettingsPath);
        }
    }
}
