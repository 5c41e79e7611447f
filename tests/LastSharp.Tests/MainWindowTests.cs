/*
 * Drives the main window through the UI test helpers. Each test prepares a settings file, starts
 * the program and reads or sets controls on the form's own thread through UI.On. It closes the
 * form and then checks what was written back to the XML file. The tests cover loading and saving
 * the quick settings, the /s argument that picks another settings file, and the English language
 * file.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using LastSharp.Classes.Static;
using LastSharp.Forms;
using Xunit;

namespace LastSharp.Tests {
    public class MainWindowTests {
        /// <summary>
        /// Reads the text of one top-level element from a file under UI.Dir/settings. A missing
        /// file or element throws instead of returning a value, so the calling assertion fails
        /// loudly.
        /// </summary>
        private static String Saved(String file, String key) {
            return XElement.Load(UI.Dir + "settings/" + file).Element(key).Value;
        }

        [Fact]
        public void OpensWithTheSettingsAndSavesTheChangedQuickSettingsOnClose() {
            // The arguments alternate key and value. SIMILAR is expected at index 1 of cbbTuneIn
            // and ALBUM at index 1 of cbbFilter, as asserted below.
            UI.Fresh("settings.xml", "Station", "rock", "TuneInSetting", "SIMILAR", "ContinueDownloading", "True",
                     "ReloadPlaylist", "True", "PlayAfterDownload", "True", "ScrobbleAfterPlay", "False",
                     "FilterSetting", "ALBUM", "FilterString", "live");
            var form = UI.Start();

            Assert.Equal("rock", UI.On(form, () => UI.Get<TextBox>(form, "station").Text));
            Assert.Equal(1, UI.On(form, () => UI.Get<ComboBox>(form, "cbbTuneIn").SelectedIndex));
            // The box name is passed as the assertion message, so a failure says which checkbox
            // was wrong.
            foreach (var box in new[] {"cbAuto", "cbReloadPlaylist", "cbPlayAfterDownload", "cbFilter"})
                Assert.True(UI.On(form, () => UI.Get<CheckBox>(form, box).Checked), box);
            Assert.False(UI.On(form, () => UI.Get<CheckBox>(form, "cbScrobble").Checked));
            Assert.Equal(1, UI.On(form, () => UI.Get<ComboBox>(form, "cbbFilter").SelectedIndex));
            Assert.Equal("live", UI.On(form, () => UI.Get<TextBox>(form, "txtFilter").Text));
            // With no Language key in the file, the labels come out in German.
            Assert.Equal("Verbinden", UI.On(form, () => UI.Get<Button>(form, "btConnect").Text));
            Assert.Equal("Schnelleinstellungen", UI.On(form, () => UI.Get<GroupBox>(form, "gbQuickSettings").Text));

            UI.Click(form, form, "btAbout");
            // The About window appears asynchronously, so the test polls for it before reading its
            // label.
            UI.WaitFor(() => Application.OpenForms.OfType<About>().Any());
            var about = Application.OpenForms.OfType<About>().First();
            Assert.Contains(GlobalSettings.LastSharpVersion, UI.On(about, () => UI.Get<Label>(about, "lblVersion").Text));
            UI.On(about, about.Close);
            // Waiting until the handle is gone keeps the About window from still being open while
            // the main form is changed and closed.
            UI.WaitFor(() => !about.IsHandleCreated);

            UI.On(form, () => UI.Get<CheckBox>(form, "cbAuto").Checked = false);
            UI.On(form, () => UI.Get<CheckBox>(form, "cbScrobble").Checked = true);
            UI.Close(form);

            // The file was seeded with "True" and "ALBUM", but after closing it holds lower-case
            // booleans and FilterSetting reads OFF. The untouched Station keeps its value.
            Assert.Equal("false", Saved("settings.xml", "ContinueDownloading"));
            Assert.Equal("true", Saved("settings.xml", "ScrobbleAfterPlay"));
            Assert.Equal("OFF", Saved("settings.xml", "FilterSetting"));
            Assert.Equal("rock", Saved("settings.xml", "Station"));
        }

        [Fact]
        public void SettingsFileArgumentReadsAndWritesThatFile() {
            // "/s home office.xml" reaches Main as three arguments.
            UI.Fresh("home office.xml", "Station", "jazz");
            var form = UI.Start("/s", "home", "office.xml");

            Assert.Equal("jazz", UI.On(form, () => UI.Get<TextBox>(form, "station").Text));
            UI.On(form, () => UI.Get<TextBox>(form, "station").Text = "blues");
            UI.Close(form);

            Assert.Equal("blues", Saved("home office.xml", "Station"));
            // No default settings.xml appears when /s names another file.
            Assert.False(File.Exists(UI.Dir + "settings/settings.xml"));
        }

        [Fact]
        public void EnglishLanguageFileTranslatesControlsAndMessages() {
            UI.Fresh("settings.xml", "Language", "en");
            var form = UI.Start();

            Assert.Equal("Connect", UI.On(form, () => UI.Get<Button>(form, "btConnect").Text));
            Assert.Equal("Similar artists", UI.On(form, () => UI.Get<ComboBox>(form, "cbbTuneIn").Items[1]));
            Assert.Equal("Show details", UI.On(form, () => UI.Get<ContextMenuStrip>(form, "cmTrackOptions").Items[0].Text));
            // M takes either the German text or a control name with an item index, where
            // cbbTuneIn[7] is item 7 of that combo box.
            Assert.Equal("Disconnect", LanguageManager.M("Trennen"));
            Assert.Equal("My tags", LanguageManager.M("cbbTuneIn[7]"));
            UI.Close(form);
        }
    }
}
