using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LastUtility.Classes {
    /// <summary>
    /// A filter of terms separated by commas, each "prefix:value" or just "value". Modifiers maps
    /// a prefix to a key of the compared table ("default" for a term without a known prefix). A
    /// term holds when the track's value for its key contains the value; for keys starting with
    /// "&lt;-" or "&gt;-" the track's "m:ss" is shorter or longer than the value. Terms on one key
    /// are alternatives, terms on different keys must all hold; an empty filter holds always.
    /// Filter files hold sections headed [key], each with one filter.
    /// </summary>
    public class ComplexFilter {
        private static readonly Dictionary<String, Dictionary<String, String>> FilterFiles = new Dictionary<String, Dictionary<String, String>>();

        public Dictionary<String, String> Modifiers = new Dictionary<String, String>();

        private readonly String filter;
        private readonly List<String> terms;

        public ComplexFilter(String filter) {
            this.filter = filter.Trim();
            terms = this.filter.Split(',').Select(t => t.Trim().ToLower()).Where(t => t != "").ToList();
        }

        public override String ToString() {
            return filter;
        }

        private static int Seconds(String duration) {
            var parts = duration.Split(':');
            return parts.Length == 2 ? Convert.ToInt32(parts[0]) * 60 + Convert.ToInt32(parts[1]) : Convert.ToInt32(duration);
        }

        private static Boolean Holds(String key, String value, String actual) {
            if (actual == null) return false;

            try {
                if (key.StartsWith("<-")) return Seconds(actual) < Seconds(value);
                if (key.StartsWith(">-")) return Seconds(actual) > Seconds(value);
            } catch (FormatException) {
                return false;
            }

            return actual.ToLower().Contains(value);
        }

        public Boolean Match(Hashtable values) {
            var keys = new Dictionary<String, Boolean>();

            foreach (var term in terms) {
                var i = term.IndexOf(':');
                var prefix = i > 0 ? term.Substring(0, i).Trim() : null;
                String key, value;

                if (prefix != null && prefix != "default" && Modifiers.ContainsKey(prefix)) {
                    key = Modifiers[prefix];
                    value = term.Substring(i + 1).Trim();
                } else {
                    key = Modifiers.ContainsKey("default") ? Modifiers["default"] : "default";
                    value = term;
                }

                Boolean held;
                keys.TryGetValue(key, out held);
                keys[key] = held || Holds(key, value, values[key] as String);
            }

            return keys.Values.All(v => v);
        }

        public static void LoadFilterFile(String path) {
            LoadFilterFile(path, false);
        }

        /// <summary>Reads the sections of a filter file; a file already read is read again only with reload.</summary>
        public static void LoadFilterFile(String path, Boolean reload) {
            if (!reload && FilterFiles.ContainsKey(path)) return;

            var sections = new Dictionary<String, String>();
            String section = null;

            foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l != "" && !l.StartsWith("#"))) {
                if (line.StartsWith("[") && line.EndsWith("]")) {
                    section = line.Substring(1, line.Length - 2).Trim().ToLower();
                    sections[section] = "";
                } else if (section != null) {
                    sections[section] += (sections[section] == "" ? "" : ",") + line;
                }
            }

            FilterFiles[path] = sections;
        }

        /// <summary>The filter of the section key, else of [default], else an empty filter.</summary>
        public static ComplexFilter FromFile(String path, String key) {
            LoadFilterFile(path);
            var sections = FilterFiles[path];
            String text;

            if (!sections.TryGetValue(key.ToLower(), out text) && !sections.TryGetValue("default", out text))
                text = "";

            return new ComplexFilter(text);
        }

        public static void ClearFilterFiles() {
            FilterFiles.Clear();
        }
    }
}
