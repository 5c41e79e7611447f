using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Xml.Linq;

namespace LastSharp.Classes.Static {
    /// <summary>
    /// Translates the German texts of the program, and symbolic keys, with the language file
    /// "lang/" + GlobalSettings.Language + ".xml". A text without translation stays as it is.
    /// </summary>
    public static class LanguageManager {
        private static Dictionary<String, String> texts = new Dictionary<String, String>();

        public static void Init() {
            texts = new Dictionary<String, String>();
            var file = GlobalSettings.StartupDirectory + "lang/" + GlobalSettings.Language + ".xml";

            if (!File.Exists(file))
                return;

            foreach (var e in XElement.Load(file).Elements("text")) {
                texts[(String) e.Attribute("key")] = e.Value;
            }
        }

        /// <summary>A message; the key is the German text or a symbolic key.</summary>
        public static String M(String key) {
            String text;
            return texts.TryGetValue(key, out text) ? text : key;
        }

        /// <summary>Translates a control's text, a ComboBox's items and a ContextMenuStrip's items.</summary>
        public static void L(Control control) {
            control.Text = M(control.Text);

            var combo = control as ComboBox;
            if (combo != null) {
                for (var i = 0; i < combo.Items.Count; i++) {
                    combo.Items[i] = M(combo.Items[i].ToString());
                }
            }

            var menu = control as ContextMenuStrip;
            if (menu != null) {
                foreach (ToolStripItem item in menu.Items) {
                    item.Text = M(item.Text);
                }
            }
        }
    }
}
