/*
 * Tests the "Erweiterte Einstellungen" dialog and the "new window" menu of the main window. The
 * dialog runs its own modal loop, so every test opens it with Open and ends it with Press before
 * it touches the main form again. The tests check that OK stores values in GlobalSettings, that
 * Cancel discards them, that a language change waits for the next start, and that a typed settings
 * name starts a second program. That second program is found through /proc.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using LastSharp.Audio;
using LastSharp.Classes.Static;
using LastSharp.Forms;
using Xunit;

namespace LastSharp.Tests {
    public class SettingsDialogTests {
        /// <summary>Clicks "Erweiterte Einstellungen..." and returns the dialog once its loop runs.</summary>
        private static Settings Open(LastSharpForm form) {
            UI.Click(form, form, "btFurther");
            // Testing Modal rather than mere existence waits until ShowDialog's loop has actually
            // begun.
            UI.WaitFor(() => Application.OpenForms.OfType<Settings>().Any(d => d.Modal));
            return Application.OpenForms.OfType<Settings>().First();
        }

        /// <summary>
        /// Clicks OK or Abbrechen and waits for the end of the dialog's loop, which would
        /// otherwise take the next calls meant for the main window.
        /// </summary>
        private static void Press(Settings dialog, String button) {
            UI.Click(dialog, dialog, button);
            UI.WaitFor(() => !dialog.Modal);
        }

        [Fact]
        public void DialogShowsTheSettingsOkStoresThemAndCancelDiscards() {
            // Depth level 2 is expected to show as the English text "Artist/album" in the depth
            // combo box.
            UI.Fresh("settings.xml", "ProxyHost", "proxy:8080", "AudioEngine", "DIRECTX", "DirectoryDepthLevel", "2", "Language", "en");
            var form = UI.Start();

            var dialog = Open(form);
            Assert.Equal("proxy:8080", UI.On(dialog, () => UI.Get<TextBox>(dialog, "txtProxyHost").Text));
            Assert.Equal("DIRECTX", UI.On(dialog, () => UI.Get<ComboBox>(dialog, "cbbAudioEngine").SelectedItem));
            Assert.Equal("Artist/album", UI.On(dialog, () => UI.Get<ComboBox>(dialog, "cbbDirectoryDepthLevel").Text));
            Assert.Equal("en", UI.On(dialog, () => UI.Get<ComboBox>(dialog, "cbbLanguage").SelectedItem));
            Assert.Equal("Cancel", UI.On(dialog, () => UI.Get<Button>(dialog, "btCancel").Text));
            UI.On(dialog, () => UI.Get<TextBox>(dialog, "txtProxyHost").Text = "other:3128");
            Press(dialog, "btCancel");
            // Cancel leaves the global value as it was loaded, even though the text box was
            // edited.
            Assert.Equal("proxy:8080", GlobalSettings.ProxyHost);

            dialog = Open(form);
            UI.On(dialog, () => {
                UI.Get<TextBox>(dialog, "txtProxyHost").Text = "other:3128";
                UI.Get<TextBox>(dialog, "txtMusicDirectory").Text = UI.Dir + "elsewhere";
                // Index 0 of the engine combo box is expected to map to AudioSettings.NONE.
                UI.Get<ComboBox>(dialog, "cbbAudioEngine").SelectedIndex = 0;
            });
            Press(dialog, "btOK");
            Assert.Equal("other:3128", GlobalSettings.ProxyHost);
            // The stored music directory gets a trailing slash that was not typed.
            Assert.Equal(UI.Dir + "elsewhere/", GlobalSettings.MusicDirectory);
            Assert.Equal(AudioSettings.NONE, GlobalSettings.AudioEngine);
            UI.Close(form);

            // The file is read after the main window closes, when the settings are written back.
            Assert.Equal("other:3128", XElement.Load(UI.Dir + "settings/settings.xml").Element("ProxyHost").Value);
        }

        [Fact]
        public void LanguageChosenInTheDialogAppliesAtTheNextStart() {
            UI.Fresh("settings.xml");
            var form = UI.Start();

            var dialog = Open(form);
            Assert.Equal("de", UI.On(dialog, () => UI.Get<ComboBox>(dialog, "cbbLanguage").SelectedItem));
            UI.On(dialog, () => UI.Get<ComboBox>(dialog, "cbbLanguage").SelectedItem = "en");
            Press(dialog, "btOK");
            // The running window keeps its German labels after OK.
            Assert.Equal("Verbinden", UI.On(form, () => UI.Get<Button>(form, "btConnect").Text));
            UI.Close(form);

            // The second start reads the same settings.xml, which now carries the language chosen
            // in the dialog.
            form = UI.Start();
            Assert.Equal("Connect", UI.On(form, () => UI.Get<Button>(form, "btConnect").Text));
            UI.Close(form);
        }

        [Fact]
        public void NewWindowMenuListsTheSettingsFilesAndStartsTheProgramWithTheTypedName() {
            UI.Fresh("settings.xml");
            File.WriteAllText(UI.Dir + "settings/other.xml", "<settings />");
            var form = UI.Start();

            var items = UI.On(form, () => UI.Get<ToolStripMenuItem>(form, "miNewLastSharp").DropDownItems.Cast<ToolStripItem>().Select(i => i.Text).ToArray());
            Assert.Contains("other.xml", items);
            // The file the current window uses is left out of the list.
            Assert.DoesNotContain("settings.xml", items);

            // Only the reference is taken here off the UI thread. The text itself is set through
            // UI.On.
            var name = UI.Get<ToolStripTextBox>(form, "txtSettingsName");
            UI.On(form, () => name.Text = "second");
            // Calling the private handler with Keys.Return stands in for pressing Enter in the
            // menu's text box.
            UI.Call(form, form, "txtSettingsName_KeyDown", name, new KeyEventArgs(Keys.Return));

            Process started = null;
            // The test polls all processes for one whose command line contains the test directory
            // and ends with the typed name plus ".xml" after /s.
            UI.WaitFor(() => (started = Process.GetProcesses().FirstOrDefault(p => CommandLine(p).Contains(UI.Dir) && CommandLine(p).EndsWith("LastSharp.exe /s second.xml"))) != null);
            // The started program is killed so it does not outlive the test.
            started.Kill();
            UI.Close(form);
        }

        private static String CommandLine(Process p) {
            try {
                // /proc cmdline separates arguments with NUL bytes. Turning them into spaces and
                // trimming the trailing one gives a single comparable line.
                return File.ReadAllText("/proc/" + p.Id + "/cmdline").Replace('\0', ' ').Trim();
            } catch (IOException) {
                return "";
            }
        }
    }
}
