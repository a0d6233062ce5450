/*
 * Drives the mod's settings window through the test host as a player would. Each test starts the
 * host with default settings, opens Dialog_ModSettings for the loaded mod and draws one frame to
 * get the drawn rows. A click is one frame drawn with the mouse inside a row's rect, then a second
 * frame whose rows reflect the new state. Assertions then read Main.Settings, Main's textures and
 * mood cache, and the window stack.
 */
using ColoredMoodBar11;
using MoodBarPatch;
using SettingsHelper;
using UnityEngine;
using Verse;
using Xunit;

namespace Tests
{
    /// <summary>The settings screen worked as the game shows it: one frame a click, then a frame to read back.</summary>
    public class SettingsTests
    {
        private readonly MoodPatchMod mod;
        private readonly Dialog_ModSettings window;
        private MoodPatchSettings Settings => Main.Settings;
        /// <summary>
        /// Rows from the latest drawn frame, replaced after every click so lookups never see a
        /// stale layout.
        /// </summary>
        private List<Drawn> rows;

        /// <summary>
        /// xUnit builds a new instance for each test, so every test begins from a started host,
        /// default settings and an empty window stack.
        /// </summary>
        public SettingsTests()
        {
            ModHost.Start();
            ModHost.DefaultSettings();
            // Cleared so tests can assert exactly one picker, or no windows at all.
            Find.WindowStack.Windows.Clear();
            mod = LoadedModManager.GetMod<MoodPatchMod>();
            window = new Dialog_ModSettings(mod);
            rows = window.DrawFrame();
        }

        private void Click(string label, float at = 0.5f)
        {
            // Parsed as (text matches and not a plain Label) or (label is "slider" and row is the
            // Slider). The "Refresh Rate - 1007ms" caption is therefore never clicked, and
            // "slider" finds the one slider whatever its caption. Single throws if no row or
            // several rows match.
            var row = rows.Single(r => r.Text == label && r.Kind != "Label" || label == "slider" && r.Kind == "Slider").Rect;
            // The mouse goes at fraction at of the row's width, on its vertical centre: 0 is the
            // left edge, 1 the right edge.
            window.DrawFrame(new Vector2(row.x + at * row.width, row.center.y));
            rows = window.DrawFrame();
        }

        [Fact]
        public void ColourPickerButtonsSetEachColour()
        {
            var colours = new (string label, Func<Color> get)[]
            {
                ("Extreme Break Color", () => Settings.Extreme), ("Major Break Color", () => Settings.Major), ("Minor Break Color", () => Settings.Minor),
                ("Neutral Color", () => Settings.Neutral), ("Content Color", () => Settings.Content), ("Happy Color", () => Settings.Happy),
                ("Minor Hot Color", () => Settings.MinorHot), ("Serious Hot Color", () => Settings.SeriousHot),
                ("Minor Cold Color", () => Settings.MinorCold), ("Serious Cold Color", () => Settings.SeriousCold),
            };
            foreach (var (label, get) in colours)
            {
                // Each button should open exactly one picker; Single fails on none or several.
                Click(label);
                var picker = Find.WindowStack.Windows.OfType<Dialog_ColorPicker>().Single();
                // The picker opens on the setting's current colour.
                Assert.Equal(get(), picker.Color);
                picker.Color = new Color(0.1f, 0.2f, 0.3f);
                picker.Accept();
                // The label sits in both tuples so a failure names the colour that went wrong.
                Assert.Equal((label, picker.Color), (label, get()));
                // Accept closes the picker, so the next loop's Single sees only the newly opened
                // one.
                Assert.Empty(Find.WindowStack.Windows);
            }
        }

        [Fact]
        public void CheckboxesToggleTheirSetting()
        {
            var boxes = new (string label, Func<bool> get)[]
            {
                ("Include Break Box", () => Settings.BreakBox), ("Break Box On Top", () => Settings.BreakBoxOnTop),
                ("Neutral Break Box", () => Settings.NeutralBreakBox), ("Schedule Box", () => Settings.ScheduleBox),
                ("Illness Icon", () => Settings.IllnessIcon), ("Bleeding Icon", () => Settings.BleedingIcon),
                ("Alternate Label (Faster But Experimental)", () => Settings.AltLabel), ("Thermal Icon", () => Settings.ThermalIcon),
            };
            foreach (var (label, get) in boxes)
            {
                var before = get();
                Click(label);
                Assert.Equal((label, !before), (label, get()));
                // The row's Value is the bool's ToString, "True" or "False", read from the frame
                // drawn after the click.
                Assert.Equal((!before).ToString(), rows.Single(r => r.Text == label).Value);
            }
        }

        [Fact]
        public void PortraitModeListAndHidingModeListPastShowAll()
        {
            // Portrait mode starts as ShowAll, and under it no Hiding Mode list is drawn.
            Assert.DoesNotContain(rows, r => r.Text == "Hiding Mode");
            Click("ShowOnlyTroubled");
            Assert.Equal(PortraitMode.ShowOnlyTroubled, Settings.PortraitMode);
            Assert.Equal("True", rows.Single(r => r.Text == "ShowOnlyTroubled").Value);
            // This option can only be clicked because choosing ShowOnlyTroubled drew the hiding
            // mode list.
            Click("ShowNameBoxPortrait");
            Assert.Equal(HidingMode.ShowNameBoxPortrait, Settings.HidingMode);
            Click("ShowAll");
            // Going back to ShowAll removes the hiding mode options again.
            Assert.DoesNotContain(rows, r => r.Text == "ShowNameBoxPortrait");
        }

        [Fact]
        public void RefreshSliderSetsATruncatedRateFrom15To2000()
        {
            // Midway gives 15 + 0.5 × (2000 − 15) = 1007.5, truncated to 1007; the ends give
            // exactly 15 and 2000.
            Click("slider", 0.5f);
            Assert.Equal(1007, Settings.RefreshRate);
            Assert.Contains(rows, r => r.Text == "Refresh Rate - 1007ms");
            Click("slider", 0f);
            Assert.Equal(15, Settings.RefreshRate);
            Click("slider", 1f);
            Assert.Equal(2000, Settings.RefreshRate);
        }

        [Fact]
        public void ResetToDefaultRestoresTheSettingsAndClearsTheCache()
        {
            Settings.Extreme = Settings.MinorCold = new Color(0.1f, 0.2f, 0.3f);
            Settings.BreakBox = Settings.IllnessIcon = Settings.ThermalIcon = false;
            Settings.BreakBoxOnTop = Settings.AltLabel = true;
            Settings.RefreshRate = 999;
            Settings.PortraitMode = PortraitMode.ShowNone;
            // A pawn is drawn first so the closing Empty check follows a real draw, not an
            // untouched cache.
            ModHost.Draw(ModHost.NewPawn(0.5f));
            // Redrawn so the rows match the changed settings before the reset is clicked.
            rows = window.DrawFrame();
            Click("Reset To Default");
            Assert.Equal((Settings.DefaultExtreme, new Color(0.5f, 0.5f, 1f)), (Settings.Extreme, Settings.MinorCold));
            Assert.Equal((true, true, true, false), (Settings.BreakBox, Settings.IllnessIcon, Settings.ThermalIcon, Settings.BreakBoxOnTop));
            Assert.Equal((150, PortraitMode.ShowAll), (Settings.RefreshRate, Settings.PortraitMode));
            Assert.True(Settings.AltLabel);
            Assert.Empty(Main.MoodCache);
        }

        [Fact]
        public void ApplyNowRebuildsTheMoodTexturesFromTheColours()
        {
            var old = Main.happyTex;
            Settings.Happy = new Color(1f, 0f, 1f);
            var pawn = ModHost.NewPawn(0.95f);
            // At mood 0.95 the second drawn entry uses the happy texture, and changing the colour
            // alone does not replace it.
            Assert.Equal(old.name, ModHost.Draw(pawn)[1].Texture);
            Click("Apply Now");
            Assert.True(old.destroyed);
            // The rebuilt texture is named "Solid " plus the new colour.
            Assert.Equal("Solid " + Settings.Happy, Main.happyTex.name);
            Assert.Empty(Main.MoodCache);
            Assert.Equal(Main.happyTex.name, ModHost.Draw(pawn)[1].Texture);
        }

        [Fact]
        public void ScrollViewIsSizedByThePreviousFramesLayout()
        {
            // Content bottom is the last button's lower edge plus a 25 margin.
            float Bottom(List<Drawn> frame) => frame.Last(r => r.Kind == "Button").Rect.yMax + 25f;
            float ViewHeight(List<Drawn> frame) => frame.Single(r => r.Kind == "ScrollView").Rect.height;
            var before = Bottom(rows);
            // Leaving ShowAll adds the hiding mode rows, so the content grows.
            Click("ShowOnlyBreaking");
            var clicked = window.DrawFrame();
            Assert.True(Bottom(clicked) > before);
            // The scroll view's height in a frame equals the content bottom measured in the frame
            // before it.
            Assert.Equal(Bottom(clicked), ViewHeight(window.DrawFrame()));
        }

        [Fact]
        public void ClosingTheWindowSavesEverySettingAndAStartReadsThemBack()
        {
            // Every setting except the Default fields gets a non-default value: bools flip, ints
            // become 321, colours a fixed colour, anything else its enum's last value. A non-enum
            // type in that last arm would make Enum.GetValues throw.
            foreach (var field in ModHost.SettingsFields.Where(f => !f.Name.StartsWith("Default")))
            {
                var value = field.GetValue(Settings);
                field.SetValue(Settings, value switch
                {
                    bool b => !b,
                    int => 321,
                    Color => new Color(0.1f, 0.2f, 0.3f, 0.4f),
                    _ => Enum.GetValues(field.FieldType).Cast<object>().Last(),
                });
            }
            // Close acts on a window in the stack, so the window is added first.
            Find.WindowStack.Add(window);
            window.Close();
            // Reads the saved settings back by package id and the mod class's name.
            var read = LoadedModManager.ReadModSettings<MoodPatchSettings>(mod.Content.PackageId, nameof(MoodPatchMod));
            foreach (var field in ModHost.SettingsFields)
                Assert.Equal((field.Name, field.GetValue(Settings)), (field.Name, field.GetValue(read)));
            Assert.Empty(Find.WindowStack.Windows);
        }
    }
}
