/*
 * Keeps a set of keys, each the artist and title joined by " - ", then trimmed and lowercased, for
 * tracks already downloaded. The set is read lazily from the file "library" under Path and written
 * back by Save. Add, Contains and Remove change only the set in memory, so changes are lost unless
 * Save runs. Setting Path discards the set, including any unsaved changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using LastUtility.Interfaces;

namespace LastUtility.Classes {
    /// <summary>
    /// Remembers downloaded tracks by artist and title, in the file "library" under Path.
    /// </summary>
    public static class MP3Library {
        private static String path = "";
        private static HashSet<String> entries;

        /// <summary>Setting the folder drops what was read from the previous one.</summary>
        public static String Path {
            get { return path; }
            set {
                lock (typeof(MP3Library)) {
                    path = value;
                    entries = null;
                }
            }
        }

        private static HashSet<String> Entries {
            get {
                if (entries == null) {
                    // Path is joined by plain concatenation, so it needs a trailing separator:
                    // "C:/Music/" gives "C:/Music/library".
                    var file = Path + "library";
                    entries = File.Exists(file) ? new HashSet<String>(File.ReadAllLines(file)) : new HashSet<String>();
                }
                return entries;
            }
        }

        private static String Key(ILastFMTrack track) {
            return (track.Artist + " - " + track.Title).Trim().ToLower();
        }

        public static void Add(ILastFMTrack track) {
            lock (typeof(MP3Library)) Entries.Add(Key(track));
        }

        public static Boolean Contains(ILastFMTrack track) {
            lock (typeof(MP3Library)) return Entries.Contains(Key(track));
        }

        public static void Remove(ILastFMTrack track) {
            lock (typeof(MP3Library)) Entries.Remove(Key(track));
        }

        public static void Save() {
            lock (typeof(MP3Library)) {
                // A null set means nothing was read or changed since Path was last set, so there
                // is nothing to write.
                if (entries == null) return;
                Directory.CreateDirectory(Path);
                File.WriteAllLines(Path + "library", entries);
            }
        }
    }
}
