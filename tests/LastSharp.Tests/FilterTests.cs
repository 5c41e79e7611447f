/*
 * Checks ComplexFilter's term rules and filter-file sections directly, then checks the main
 * window's filter kinds on the three rows of the "rock" station. Match registers the prefixes the
 * window uses. "<-" and ">-" set the direction of a duration comparison, and "default" names the
 * key for terms with no prefix.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using LastUtility.Classes;
using Xunit;

namespace LastSharp.Tests {
    public class FilterTests {
        /// <summary>A complex filter with the prefixes the main window gives it.</summary>
        private static Boolean Match(String filter, String artist, String title, String duration) {
            var f = new ComplexFilter(filter);
            f.Modifiers.Add("alb", "Album");
            f.Modifiers.Add("art", "Artist");
            f.Modifiers.Add("t", "Title");
            // With "<-" a term matches durations below it: "dur:3:00" accepts 2:45 and "dur:2:30"
            // rejects it. "gdur" works the other way.
            f.Modifiers.Add("dur", "<-Duration");
            f.Modifiers.Add("gdur", ">-Duration");
            f.Modifiers.Add("default", "Artist");
            // The same duration goes under both keys, and the album is always "gold".
            return f.Match(new Hashtable {["Artist"] = artist, ["Album"] = "gold", ["Title"] = title, ["<-Duration"] = duration, [">-Duration"] = duration});
        }

        [Fact]
        public void PrefixesChooseTheComparedValue() {
            Assert.True(Match("t:water", "abba", "waterloo", "2:45"));
            Assert.False(Match("t:abba", "abba", "waterloo", "2:45"));
            // An unprefixed term is compared with the artist, case-insensitively and as a
            // substring.
            Assert.True(Match("ABB", "abba", "waterloo", "2:45"));
            Assert.True(Match("alb:gol", "abba", "waterloo", "2:45"));
            // An empty filter matches everything.
            Assert.True(Match("", "abba", "waterloo", "2:45"));
        }

        [Fact]
        public void DurationsCompareBothWays() {
            Assert.True(Match("dur:3:00", "abba", "waterloo", "2:45"));
            Assert.False(Match("dur:2:30", "abba", "waterloo", "2:45"));
            Assert.True(Match("gdur:2:30", "abba", "waterloo", "2:45"));
            Assert.False(Match("gdur:3:00", "abba", "waterloo", "2:45"));
        }

        [Fact]
        public void TermsOnOneKeyAreAlternativesOnDifferentKeysConditions() {
            Assert.True(Match("queen, abba", "abba", "waterloo", "2:45"));
            // Different keys must all hold: the title matches here, but neither artist term does.
            Assert.False(Match("queen, t:water", "abba", "waterloo", "2:45"));
            Assert.True(Match("queen, abba, t:water", "abba", "waterloo", "2:45"));
            Assert.False(Match("abba, t:sos", "abba", "waterloo", "2:45"));
        }

        [Fact]
        public void FileSectionsFallBackToDefaultThenToEmpty() {
            var file = Path.GetTempFileName();
            File.WriteAllLines(file, new[] {"[tag=Rock]", "queen", "[default]", "abba"});

            // Section names match without regard to case, and a missing section falls back to
            // "[default]".
            Assert.Equal("queen", ComplexFilter.FromFile(file, "tag=rock").ToString());
            Assert.Equal("abba", ComplexFilter.FromFile(file, "artist=abba").ToString());

            File.WriteAllLines(file, new[] {"[tag=rock]", "queen, t:bohemian"});
            // The rewritten file is not read again; the earlier content stays in use until
            // LoadFilterFile is called with true.
            Assert.Equal("abba", ComplexFilter.FromFile(file, "tag=pop").ToString());
            ComplexFilter.LoadFilterFile(file, true);
            // After the reload there is no default section, so an unknown tag gives an empty
            // filter.
            Assert.Equal("", ComplexFilter.FromFile(file, "tag=pop").ToString());
            Assert.Equal("queen, t:bohemian", ComplexFilter.FromFile(file, "tag=rock").ToString());
            File.Delete(file);
        }
    }
}

namespace LastSharp.Tests {
    /// <summary>The filters of the main window on the rows of the tag "rock": Alpha - Dawn, Alpha - Dusk (album First), Gamma - Storm (Sky).</summary>
    public class FilterJobTests : ServiceTests {
        /// <summary>
        /// kind is the index in cbbFilter: 0 is used for the artist filter and 2 for the complex
        /// one.
        /// </summary>
        private void Filter(int kind, String text) {
            UI.On(Form, () => {
                Get<ComboBox>("cbbFilter").SelectedIndex = kind;
                Get<TextBox>("txtFilter").Text = text;
            });
        }

        private void Rows(params Boolean[] expected) {
            UI.WaitFor(() => Checked().SequenceEqual(expected));
        }

        [Fact]
        public void ArtistFilterChecksTheMatchingRowsAnewAsItChangesAndStopsWhenUnchecked() {
            Open();
            TuneIn(0, "rock");
            Download(0);
            // cbAuto together with cbFilter makes the filter check rows as it changes. Row 0 is
            // already downloaded and stays unchecked.
            UI.On(Form, () => Get<CheckBox>("cbAuto").Checked = Get<CheckBox>("cbFilter").Checked = true);

            Filter(0, "gamma");
            Rows(false, false, true);
            Filter(0, "alpha");
            Rows(false, true, false);
            UI.On(Form, () => Get<CheckBox>("cbFilter").Checked = false);
            // Without the filter, every row still to load is checked again.
            Rows(false, true, true);
            UI.Close(Form);
        }

        [Fact]
        public void AlbumFilterChecksTheRowsOfTheAlbum() {
            Open("ContinueDownloading", "True", "FilterSetting", "ALBUM", "FilterString", "sky");
            TuneIn(0, "rock");
            Rows(false, false, true);
            UI.Close(Form);
        }

        [Fact]
        public void ComplexFilterChecksTheRowsThatHoldItsTerms() {
            Open("ContinueDownloading", "True", "FilterSetting", "COMPLEX", "FilterString", "t:dawn, t:storm, gdur:0:01");
            TuneIn(0, "rock");
            // The two title terms are alternatives, and each must also last longer than 0:01. All
            // rows last 0:02, so Dawn and Storm pass.
            Rows(true, false, true);
            Filter(2, "art:alpha, dur:0:01");
            // "dur:0:01" needs a track shorter than one second, so no row passes.
            Rows(false, false, false);
            UI.Close(Form);
        }

        [Fact]
        public void FilterFileUsesTheSectionOfTheTunedTagShowsItAndReadsItAgain() {
            var file = UI.Dir + "filters/mine.txt";
            BeforeStart = () => {
                Directory.CreateDirectory(UI.Dir + "filters");
                // Written before the window starts, so the first tune-in already reads it. The
                // "[default]" section is unused because "rock" has its own.
                File.WriteAllLines(file, new[] {"[tag=rock]", "gamma", "[default]", "alpha"});
            };
            Open("ContinueDownloading", "True", "FilterSetting", "FILE");
            TuneIn(0, "rock");

            Rows(false, false, true);
            // The tooltip shows the text of the section in use.
            Assert.Equal("gamma", UI.On(Form, () => Get<ToolTip>("ttInfo").GetToolTip(Get<ComboBox>("cbbFilterFile"))));
            File.WriteAllLines(file, new[] {"[tag=rock]", "t:dusk"});
            UI.Click(Form, Form, "btReloadFilterFile");
            Rows(false, true, false);
            UI.Close(Form);
        }
    }
}
