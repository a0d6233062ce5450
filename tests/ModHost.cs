using System.Reflection;
using ColoredMoodBar11;
using MoodBarPatch;
using RimWorld;
using UnityEngine;
using Verse;
using Xunit;

// The mod's state is static and process-wide: tests share one startup and run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>Starts the mod once, as the game does, from a config folder whose saved refresh rate is 5 ms.</summary>
    public static class ModHost
    {
        public static readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), "ColoredMoodBarTests-" + Environment.ProcessId);
        /// <summary>The refresh rate and the six mood textures as startup left them.</summary>
        public static readonly int StartupRefreshRate;
        public static readonly string[] StartupMoodTextures;
        private static int nextId = 1000;
        private static float nextX;

        static ModHost()
        {
            Directory.CreateDirectory(ConfigFolder);
            File.WriteAllText(Path.Combine(ConfigFolder, "Mod_cm.colorcodedmoodbar_MoodPatchMod.xml"), "<SettingsBlock><RefreshRate>5</RefreshRate></SettingsBlock>");
            Find.CurrentMap = new Map();
            GameHost.Start("002_ColoredMoodBar11", "ColoredMoodBar11", ConfigFolder);
            StartupRefreshRate = Main.Settings.RefreshRate;
            StartupMoodTextures = new[] { Main.extremeBreakTex, Main.majorBreakTex, Main.minorBreakTex, Main.neutralTex, Main.contentTex, Main.happyTex }.Select(t => t.name).ToArray();
        }

        public static void Start() { }

        public static readonly FieldInfo[] SettingsFields = typeof(MoodPatchSettings).GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);

        /// <summary>Puts every setting back to its initial value, in the settings object the mod and Main share.</summary>
        public static void DefaultSettings()
        {
            var fresh = new MoodPatchSettings();
            foreach (var field in SettingsFields)
                field.SetValue(Main.Settings, field.GetValue(fresh));
        }

        public static Pawn NewPawn(float mood)
        {
            var pawn = new Pawn { thingIDNumber = nextId++, Map = Find.CurrentMap, LabelShortCap = "Pawn" + nextId };
            pawn.needs.mood.CurLevel = mood;
            return pawn;
        }

        /// <summary>A 48 px entry rect at a new place each call, so the pawn's cache is rebuilt.</summary>
        public static Rect NewRect() => new Rect(nextX += 100f, 40f, 48f, 48f);

        /// <summary>Draws one entry through the game's drawer (which the mod patches) and returns what was drawn.</summary>
        public static List<Drawn> Draw(Pawn pawn, Rect? rect = null, bool highlight = false, bool reordering = false)
        {
            DrawLog.Entries.Clear();
            new ColonistBarColonistDrawer().DrawColonist(rect ?? NewRect(), pawn, pawn.Map, highlight, reordering);
            return DrawLog.Entries.ToList();
        }
    }
}
