/*
 * Checks the state ModHost.Start leaves behind: settings read at startup, log output, break
 * fractions taken from the game, textures loaded by name, mood textures built from the default
 * colours and a Harmony patch on DrawColonist. A second test draws the colonist bar and checks
 * that the mod's drawing replaced the game's. The constructor restarts the host for each test.
 */
using ColoredMoodBar11;
using RimWorld;
using Verse;
using Xunit;

namespace Tests
{
    public class StartupTests
    {
        public StartupTests() => ModHost.Start();

        [Fact]
        public void StartupLoadsSettingsPatchesAndReadsTheGame()
        {
            Assert.Equal(15, ModHost.StartupRefreshRate);
            Assert.Contains("[CMColorCodedMoodBar] CMColorCodedMoodBar1.1/1.2 initialized", Log.Messages);
            Assert.Equal(1f / 7f, Main.ExtremeBreakMoodFraction);
            Assert.Equal(4f / 7f, Main.MajorBreakMoodFraction);
            Assert.Equal("Icon_Idle", Main.Icon_Idle.name);
            Assert.Equal("DeadColonist", Main.DeadColonistTex.name);
            var defaults = new MoodBarPatch.MoodPatchSettings();
            // The six mood textures are built in this order, each named "Solid " plus its default
            // colour.
            Assert.Equal(new[] { defaults.Extreme, defaults.Major, defaults.Minor, defaults.Neutral, defaults.Content, defaults.Happy }.Select(c => "Solid " + c), ModHost.StartupMoodTextures);
            Assert.Equal("Things/biohazard", Main.illness.name);
            Assert.Equal("Things/thermometer", Main.thermal.name);
            // GetPatchInfo returns null for an unpatched method, so non-null shows DrawColonist is
            // patched.
            Assert.NotNull(HarmonyLib.Harmony.GetPatchInfo(typeof(ColonistBarColonistDrawer).GetMethod("DrawColonist")));
        }

        [Fact]
        public void TheBarIsDrawnThroughTheModNotTheGame()
        {
            var pawn = ModHost.NewPawn(0.5f);
            Find.ColonistBar.Entries.Add(pawn);
            // Cleared so only this bar draw is inspected.
            DrawLog.Entries.Clear();
            Find.ColonistBar.ColonistBarOnGUI();
            // Removed again so the pawn does not stay in the shared colonist bar.
            Find.ColonistBar.Entries.Remove(pawn);
            Assert.DoesNotContain(DrawLog.Entries, d => d.Kind.StartsWith("Vanilla"));
            // The first two draws are the entry, then the ColonistBarBG texture.
            Assert.Equal(new[] { "Entry", "Texture" }, DrawLog.Entries.Take(2).Select(d => d.Kind));
            Assert.Equal("ColonistBarBG", DrawLog.Entries[1].Texture);
            Assert.Contains(DrawLog.Entries, d => d.Texture?.StartsWith("Portrait " + pawn.LabelShortCap) == true);
        }
    }
}
