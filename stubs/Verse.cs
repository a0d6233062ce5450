// Stand-in for the game's Verse, Verse.AI and Verse.Sound namespaces: plain state that the host sets, and
// widgets that record what they draw in DrawLog instead of rendering.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse.AI;

namespace Verse
{
    [AttributeUsage(AttributeTargets.Class)]
    public class StaticConstructorOnStartupAttribute : Attribute { }

    /// <summary>One drawn thing: what kind, where, which texture, the GUI colour then, and its text.</summary>
    public class Drawn
    {
        public string Kind, Texture, Text, Value;
        public Rect Rect;
        public Color Color;
        public override string ToString() => $"{Kind} {Rect} {Texture} {Color} {Text} {Value}".Replace("  ", " ").Trim();
    }

    public static class DrawLog
    {
        public static readonly List<Drawn> Entries = new List<Drawn>();
        public static void Add(string kind, Rect rect, Texture texture = null, string text = null, string value = null) =>
            Entries.Add(new Drawn { Kind = kind, Rect = rect, Texture = texture?.name, Color = GUI.color, Text = text, Value = value });
    }

    public static class Log
    {
        public static readonly List<string> Messages = new List<string>();
        public static void Message(string text) => Messages.Add(text);
        public static void Error(string text) => Messages.Add("Error: " + text);
    }

    public static class Prefs
    {
        public static float UIScale = 1f;
    }

    public enum GameFont { Tiny, Small }

    public static class Text
    {
        public static GameFont Font = GameFont.Small;
        public static TextAnchor Anchor = TextAnchor.UpperLeft;
        /// <summary>
        /// Gives a new default style on each call, whatever Text.Font holds; the game returns the
        /// style it keeps for the current font.
        /// </summary>
        public static GUIStyle CurFontStyle => new GUIStyle();
    }

    public static class GenText
    {
        /// <summary>Text is measured at 7 px a character.</summary>
        public static float GetWidthCached(this string s) => s.Length * 7f;

        public static string Truncate(this string str, float width, Dictionary<string, string> cache = null)
        {
            if (str.GetWidthCached() <= width) return str;
            if (cache != null && cache.TryGetValue(str, out var cached)) return cached;
            var cut = str;
            while (cut.Length > 0 && (cut + "...").GetWidthCached() > width) cut = cut.Substring(0, cut.Length - 1);
            cut += "...";
            if (cache != null) cache[str] = cut;
            return cut;
        }

        /// <summary>No language data is loaded, so a key stands for itself.</summary>
        public static string Translate(this string key) => key;
    }

    public static class GenUI
    {
        public static Rect ContractedBy(this Rect rect, float margin) => new Rect(rect.x + margin, rect.y + margin, rect.width - 2f * margin, rect.height - 2f * margin);
        public static Rect ExpandedBy(this Rect rect, float margin) => rect.ContractedBy(-margin);
        public static Rect AtZero(this Rect rect) => new Rect(0f, 0f, rect.width, rect.height);
    }

    public static class TooltipHandler
    {
        public static void TipRegion(Rect rect, string tip) => DrawLog.Add("Tooltip", rect, null, tip);
    }

    public static class BaseContent
    {
        public static readonly Texture2D ClearTex = SolidColorMaterials.NewSolidColorTexture(Color.clear);
        public static readonly Texture2D WhiteTex = SolidColorMaterials.NewSolidColorTexture(Color.white);
    }

    public static class SolidColorMaterials
    {
        public static Texture2D NewSolidColorTexture(Color color)
        {
            var tex = new Texture2D(1, 1) { name = "Solid " + color };
            tex.SetPixels(new[] { color });
            return tex;
        }
    }

    public static class Pulser
    {
        /// <summary>Swings between minAmount and 1, frequency times a second.</summary>
        public static float PulseBrightness(float frequency, float minAmount) =>
            minAmount + (1f - minAmount) * (float)(Math.Sin(Time.realtimeSinceStartup * frequency * 2 * Math.PI) + 1) / 2f;
    }

    public static class Widgets
    {
        public static void BeginScrollView(Rect outRect, ref Vector2 scrollPosition, Rect viewRect, bool showScrollbars = true) => DrawLog.Add("ScrollView", viewRect);
        /// <summary>
        /// Does nothing, and BeginScrollView ignores outRect and scrollPosition, so nothing is
        /// clipped or scrolled here; in Unity's GUI this pair opens and closes a clipped,
        /// scrollable area.
        /// </summary>
        public static void EndScrollView() { }
        public static void DrawTextureRotated(Vector2 center, Texture tex, float angle, float scale = 1f) =>
            DrawLog.Add("Rotated", new Rect(center.x, center.y, tex.width * scale, tex.height * scale), tex, null, angle.ToString(CultureInfo.InvariantCulture));
        public static float AdjustCoordToUIScalingFloor(float coord) => Mathf.Floor(coord * Prefs.UIScale) / Prefs.UIScale;
        public static float AdjustCoordToUIScalingCeil(float coord) => (float)Math.Ceiling(coord * Prefs.UIScale) / Prefs.UIScale;
    }

    /// <summary>Rows are laid out top to bottom; the row that holds Event.current's click acts on it.</summary>
    public class Listing_Standard
    {
        private Rect rect;
        private float curY;

        public void Begin(Rect rect) { this.rect = rect; curY = 0f; }
        public void End() { }
        public void Gap(float gapHeight = 12f) => curY += gapHeight;
        /// <summary>
        /// Only moves down, as Gap does; the game's GapLine also draws a separator line in the
        /// middle of the gap.
        /// </summary>
        public void GapLine(float gapHeight = 12f) => curY += gapHeight;

        public Rect GetRect(float height)
        {
            var r = new Rect(rect.x, rect.y + curY, rect.width, height);
            curY += height;
            return r;
        }

        public void Label(string label) => DrawLog.Add("Label", GetRect(24f), null, label);

        /// <summary>
        /// The tooltip is ignored here; the game shows it over the row.
        /// </summary>
        public void CheckboxLabeled(string label, ref bool checkOn, string tooltip = null)
        {
            var r = GetRect(24f);
            if (Event.ClickedIn(r)) checkOn = !checkOn;
            DrawLog.Add("Checkbox", r, null, label, checkOn.ToString());
        }

        public float Slider(float val, float min, float max)
        {
            var r = GetRect(22f);
            if (Event.ClickedIn(r)) val = min + (max - min) * (Event.current.mousePosition.x - r.x) / r.width;
            DrawLog.Add("Slider", r, null, null, val.ToString(CultureInfo.InvariantCulture));
            return val;
        }

        public bool ButtonTextLabeled(string label, string buttonLabel)
        {
            var r = GetRect(30f);
            DrawLog.Add("Button", r, null, label, buttonLabel);
            return Event.ClickedIn(r);
        }
    }

    public class Def
    {
        public string defName, label;
        public string LabelCap => string.IsNullOrEmpty(label) ? label : char.ToUpper(label[0]) + label.Substring(1);
    }

    public class StatDef : Def { public float defaultBaseValue; }
    public class JobDef : Def { }
    public class HediffDef : Def
    {
        public bool makesImmunity;
        public bool PossibleToDevelopImmunityNaturally() => makesImmunity;
    }

    public struct IntVec3
    {
        public int x, y, z;
        public IntVec3(int x, int y, int z) { this.x = x; this.y = y; this.z = z; }
    }

    public struct CellRect
    {
        public int minX, minZ, maxX, maxZ;
        public CellRect(int minX, int minZ, int width, int height) { this.minX = minX; this.minZ = minZ; maxX = minX + width - 1; maxZ = minZ + height - 1; }
        public bool Contains(IntVec3 c) => c.x >= minX && c.x <= maxX && c.z >= minZ && c.z <= maxZ;
    }

    public class Map { }
    public class CameraDriver { public CellRect CurrentViewRect = new CellRect(0, 0, 100, 100); }
    public class Selector { public List<object> SelectedObjects = new List<object>(); }

    public class Thing
    {
        public int thingIDNumber;
        public IntVec3 Position;
        public Map Map;
        public Dictionary<StatDef, float> stats = new Dictionary<StatDef, float>();
        /// <summary>
        /// Returns the stored value or the stat's defaultBaseValue and ignores applyPostProcess;
        /// the game computes the value through the stat's worker.
        /// </summary>
        public float GetStatValue(StatDef stat, bool applyPostProcess = true) => stats.TryGetValue(stat, out var v) ? v : stat.defaultBaseValue;
    }

    public class Corpse : Thing { }

    public class Pawn : Thing
    {
        public string LabelShortCap = "Pawn";
        /// <summary>
        /// These are plain fields that a test sets; in the game they are properties derived from
        /// the pawn's health, drafter and mind state.
        /// </summary>
        public bool Dead, Drafted, InMentalState, InAggroMentalState, Inspired, IsSlaveOfColony, burning, formingCaravan;
        public Corpse Corpse;
        public MentalStateDef MentalStateDef;
        public InspirationDef InspirationDef;
        public Job CurJob;
        public Pawn_JobTracker jobs = new Pawn_JobTracker();
        public Pawn_StanceTracker stances = new Pawn_StanceTracker();
        public Pawn_MindState mindState = new Pawn_MindState();
        public Pawn_HealthTracker health = new Pawn_HealthTracker();
        public Pawn_NeedsTracker needs = new Pawn_NeedsTracker();
        public RaceProperties RaceProps = new RaceProperties();
        public Pawn_TimetableTracker timetable = new Pawn_TimetableTracker();
        public Pawn_GuestTracker guest = new Pawn_GuestTracker();
        public Ideo Ideo;
        public Faction extraMiniFaction, extraHomeFaction;
        public Building_Bed bed;
        public Caravan caravan;
        public Color nameColor = Color.white;
        public bool IsBurning() => burning;
        public bool HasExtraMiniFaction() => extraMiniFaction != null;
        public bool HasExtraHomeFaction() => extraHomeFaction != null;
    }

    public class RaceProperties { public bool Humanlike = true; }

    public class Pawn_HealthTracker
    {
        public HediffSet hediffSet = new HediffSet();
        public SummaryHealthHandler summaryHealth = new SummaryHealthHandler();
        public bool hediffsNeedingTend;
        /// <summary>
        /// Ignores forAlert and returns the flag as the test set it; the game checks the hediffs
        /// themselves.
        /// </summary>
        public bool HasHediffsNeedingTend(bool forAlert = false) => hediffsNeedingTend;
    }

    public class SummaryHealthHandler { public float SummaryHealthPercent = 1f; }

    public class HediffSet
    {
        public List<Hediff> hediffs = new List<Hediff>();
        public float BleedRateTotal;
    }

    public class Hediff
    {
        public HediffDef def;
        public int CurStageIndex;
        public float Severity;
        public bool Visible = true;
    }

    public class HediffComp { }

    public class HediffWithComps : Hediff
    {
        public List<HediffComp> comps = new List<HediffComp>();
        public T TryGetComp<T>() where T : HediffComp => comps.OfType<T>().FirstOrDefault();
        public bool FullyImmune() => TryGetComp<HediffComp_Immunizable>()?.Immunity >= 1f;
    }

    public class Hediff_Injury : HediffWithComps { }
    public class Hediff_MissingPart : HediffWithComps { }

    public class Stance { }
    public class Stance_Busy : Stance { public LocalTargetInfo focusTarg; }
    public class Pawn_StanceTracker { public Stance curStance; }

    public struct LocalTargetInfo
    {
        public Thing Thing;
        public bool IsValid => Thing != null;
    }

    public static class Find
    {
        public static ColonistBar ColonistBar = new ColonistBar();
        public static Selector Selector = new Selector();
        public static WorldSelector WorldSelector = new WorldSelector();
        public static Map CurrentMap;
        public static CameraDriver CameraDriver = new CameraDriver();
        public static WindowStack WindowStack = new WindowStack();
    }

    public static class GenMapUI
    {
        public static void DrawPawnLabel(Pawn pawn, Vector2 pos, float alpha, float truncateToWidth, Dictionary<string, string> truncatedLabelsCache)
        {
            Text.Font = GameFont.Tiny;
            var label = pawn.LabelShortCap.Truncate(truncateToWidth, truncatedLabelsCache);
            var width = label.GetWidthCached();
            GUI.color = new Color(1f, 1f, 1f, alpha);
            DrawLog.Add("PawnLabel", new Rect(pos.x - width / 2f, pos.y, width, 12f), null, label);
            GUI.color = Color.white;
        }
    }
}

namespace Verse.AI
{
    public class MentalStateDef : Def { }
    public class Job
    {
        public JobDef def;
        public Job(JobDef def) { this.def = def; }
    }
    public class JobDriver { public bool asleep; }
    public class Pawn_JobTracker { public JobDriver curDriver = new JobDriver(); }
    public class Pawn_MindState { public bool IsIdle; }

    public class MentalBreaker
    {
#pragma warning disable CS0414 // read by the mod through reflection
        private static float ExtremeBreakMoodFraction = 1f / 7f;
        private static float MajorBreakMoodFraction = 4f / 7f;
#pragma warning restore CS0414
    }
}

namespace Verse.Sound
{
    /// <summary>The mod imports this namespace and calls nothing in it.</summary>
    public static class SoundStarter { }
}
