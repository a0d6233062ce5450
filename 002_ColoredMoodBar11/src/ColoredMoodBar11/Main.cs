/*
 * Sets up the shared static state that the colonist-bar patches draw from. It runs once at startup
 * and first applies the Harmony patches in this assembly. It then uses reflection to read private
 * textures and mood-break fractions from the game. Next it loads the mod settings and turns the
 * settings colours into one flat texture per mood band. Last it loads the marker icons and creates
 * the empty caches that MoodPatch fills while drawing.
 */
using System.Collections.Generic;
using System.Reflection;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;
using ColoredMoodBar13;
using MoodBarPatch;

namespace ColoredMoodBar11
{
    /// <summary>
    /// RimWorld runs this static constructor once during startup, so every field below is set
    /// before the colonist bar is first drawn.
    /// </summary>
    [StaticConstructorOnStartup]
    public class Main
    {
        public static readonly Texture2D DeadColonistTex;
        public static readonly Texture2D Icon_FormingCaravan;
        public static readonly Texture2D Icon_MentalStateNonAggro;
        public static readonly Texture2D Icon_MentalStateAggro;
        public static readonly Texture2D Icon_MedicalRest;
        public static readonly Texture2D Icon_Sleeping;
        public static readonly Texture2D Icon_Fleeing;
        public static readonly Texture2D Icon_Attacking;
        public static readonly Texture2D Icon_Idle;
        public static readonly Texture2D Icon_Burning;
        public static readonly Texture2D Icon_Inspired;

        /// <summary>
        /// A single buffer of four bracket corners, reused on every selection draw:
        /// CalculateSelectionBracketPositionsUI fills it and the four-way rotation loop reads it.
        /// </summary>
        public static Vector2[] bracketLocs = new Vector2[4];
        /// <summary>
        /// Label cache handed to GenMapUI.DrawPawnLabel; MoodPatch2 clears it whenever the colonist
        /// bar recaches its entries.
        /// </summary>
        public static Dictionary<string, string> pawnLabelsCache = new Dictionary<string, string>();

        /// <summary>
        /// Read once by reflection from MentalBreaker's private statics.
        /// </summary>
        public static float ExtremeBreakMoodFraction;
        public static float MajorBreakMoodFraction;

        /// <summary>
        /// Built once in the static constructor, so these textures keep the colours the settings
        /// held at startup.
        /// </summary>
        public static Texture2D extremeBreakTex;
        public static Texture2D majorBreakTex;
        public static Texture2D minorBreakTex;
        public static Texture2D neutralTex;
        public static Texture2D contentTex;
        public static Texture2D happyTex;

        public static Texture2D illness;
        public static Texture2D bleeding;
        public static Texture2D thermal;

        public static MoodPatchSettings Settings;
        /// <summary>
        /// Per-pawn draw state, keyed by thingIDNumber; MoodPatch.Prefix adds an entry the first
        /// time it draws a pawn.
        /// </summary>
        public static Dictionary<int, MoodCache> MoodCache;
        /// <summary>
        /// One TextureCache per distinct rectangle, created the first time a box of that size is
        /// drawn.
        /// </summary>
        public static Dictionary<Rect, TextureCache> TextureCache;

        static Main()
        {
            var harmony = new HarmonyLib.Harmony("com.github.example.rimworld.mod.moodbar");
            // PatchAll applies every HarmonyPatch class in this assembly, including MoodPatch and
            // MoodPatch2, before any of them can run.
            harmony.PatchAll(Assembly.GetExecutingAssembly());

            // Each line reads a private static field by name. If the game has no field with that
            // name, GetField returns null, GetValue throws, and the rest of the constructor does
            // not run.
            DeadColonistTex = (Texture2D) typeof(ColonistBarColonistDrawer).GetField("DeadColonistTex", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Icon_FormingCaravan = (Texture2D) typeof(ColonistBarColonistDrawer).GetField("Icon_FormingCaravan", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Icon_MentalStateNonAggro = (Texture2D) typeof(ColonistBarColonistDrawer).GetField("Icon_MentalStateNonAggro", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Icon_MentalStateAggro = (Texture2D) typeof(ColonistBarColonistDrawer).GetField("Icon_MentalStateAggro", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Icon_MedicalRest = (Texture2D) typeof(ColonistBarColonistDrawer).GetField("Icon_MedicalRest", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Icon_Sleeping = (Texture2D) typeof(ColonistBarColonistDrawer).GetField("Icon_Sleeping", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Icon_Fleeing = (Texture2D) typeof(ColonistBarColonistDrawer).GetField("Icon_Fleeing", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Icon_Attacking = (Texture2D) typeof(ColonistBarColonistDrawer).GetField("Icon_Attacking", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Icon_Idle = (Texture2D) typeof(ColonistBarColonistDrawer).GetField("Icon_Idle", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Icon_Burning = (Texture2D) typeof(ColonistBarColonistDrawer).GetField("Icon_Burning", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Icon_Inspired = (Texture2D) typeof(ColonistBarColonistDrawer).GetField("Icon_Inspired", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

            // The cast unboxes the value, so it succeeds only if the field really is a float.
            ExtremeBreakMoodFraction = (float) typeof(MentalBreaker).GetField("ExtremeBreakMoodFraction", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            MajorBreakMoodFraction = (float) typeof(MentalBreaker).GetField("MajorBreakMoodFraction", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

            Settings = LoadedModManager.GetMod<MoodPatchMod>().GetSettings<MoodPatchSettings>();

            // Sets a floor on the refresh rate: a stored value of 5 becomes 15, while 30 stays 30.
            // The change is made in memory only.
            if (Settings.RefreshRate < 15)
            {
                Settings.RefreshRate = 15;
            }

            // breaks:
            extremeBreakTex = SolidColorMaterials.NewSolidColorTexture(Settings.Extreme);
            majorBreakTex = SolidColorMaterials.NewSolidColorTexture(Settings.Major);
            minorBreakTex = SolidColorMaterials.NewSolidColorTexture(Settings.Minor);
            neutralTex = SolidColorMaterials.NewSolidColorTexture(Settings.Neutral);
            contentTex = SolidColorMaterials.NewSolidColorTexture(Settings.Content);
            happyTex = SolidColorMaterials.NewSolidColorTexture(Settings.Happy);

            TextureCache = new Dictionary<Rect, TextureCache>();
            
            // icons:
            illness = ContentFinder<Texture2D>.Get("Things/biohazard");
            bleeding = ContentFinder<Texture2D>.Get("UI/Icons/Medical/Bleeding");
            thermal = ContentFinder<Texture2D>.Get("Things/thermometer");

            MoodCache = new Dictionary<int, MoodCache>();
            LogMessage("CMColorCodedMoodBar1.1/1.2 initialized");
        }

        /// <summary>
        /// Adds a fixed tag to each message so the mod's lines are easy to find in the game log.
        /// </summary>
        public static void LogMessage(string text)
        {
            Log.Message("[CMColorCodedMoodBar] " + text);
        }
    }
}
