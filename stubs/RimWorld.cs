// Stand-in for the game's RimWorld and RimWorld.Planet namespaces: the colonist bar and its drawer (whose
// DrawColonist the mod patches), defs, and plain pawn state that the host sets.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld.Planet;
using UnityEngine;
using Verse;

namespace RimWorld
{
    public class ColonistBar
    {
        public static readonly Texture2D BGTex = new Texture2D("ColonistBarBG");
        public float Scale = 1f;
        public Vector2 Size => new Vector2(48f, 48f) * Scale;
        public float SpaceBetweenColonistsHorizontal => 24f * Scale;

        /// <summary>The colonists the host puts on the bar.</summary>
        public readonly List<Pawn> Entries = new List<Pawn>();
        private readonly List<Pawn> cachedEntries = new List<Pawn>();
        private readonly ColonistBarColonistDrawer drawer = new ColonistBarColonistDrawer();

        public float GetEntryRectAlpha(Rect rect) => 1f;

        /// <summary>Draws each entry in a row, after recaching when the entries changed; an "Entry" log line heads each one.</summary>
        public void ColonistBarOnGUI()
        {
            if (!Entries.SequenceEqual(cachedEntries))
            {
                cachedEntries.Clear();
                cachedEntries.AddRange(Entries);
                drawer.Notify_RecachedEntries();
            }
            for (int i = 0; i < Entries.Count; i++)
            {
                var rect = new Rect(24f + i * (Size.x + SpaceBetweenColonistsHorizontal), 40f, Size.x, Size.y);
                DrawLog.Add("Entry", rect, null, Entries[i].LabelShortCap);
                drawer.DrawColonist(rect, Entries[i], Entries[i].Map, false, false);
            }
        }
    }

    public class ColonistBarColonistDrawer
    {
        public static readonly Vector2 PawnTextureSize = new Vector2(46f, 75f);
        public static readonly Vector3 PawnTextureCameraOffset = default;
#pragma warning disable CS0414 // read by the mod through reflection
        private static readonly Texture2D DeadColonistTex = new Texture2D("DeadColonist");
        private static readonly Texture2D Icon_FormingCaravan = new Texture2D("Icon_FormingCaravan");
        private static readonly Texture2D Icon_MentalStateNonAggro = new Texture2D("Icon_MentalStateNonAggro");
        private static readonly Texture2D Icon_MentalStateAggro = new Texture2D("Icon_MentalStateAggro");
        private static readonly Texture2D Icon_MedicalRest = new Texture2D("Icon_MedicalRest");
        private static readonly Texture2D Icon_Sleeping = new Texture2D("Icon_Sleeping");
        private static readonly Texture2D Icon_Fleeing = new Texture2D("Icon_Fleeing");
        private static readonly Texture2D Icon_Attacking = new Texture2D("Icon_Attacking");
        private static readonly Texture2D Icon_Idle = new Texture2D("Icon_Idle");
        private static readonly Texture2D Icon_Burning = new Texture2D("Icon_Burning");
        private static readonly Texture2D Icon_Inspired = new Texture2D("Icon_Inspired");
#pragma warning restore CS0414

        /// <summary>The game's own drawing; with the mod loaded its prefix replaces it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DrawColonist(Rect rect, Pawn colonist, Map pawnMap, bool highlight, bool reordering) =>
            DrawLog.Add("VanillaColonist", rect, null, colonist.LabelShortCap);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Notify_RecachedEntries() => DrawLog.Add("VanillaRecache", default);
    }

    public enum TemperatureInjuryStage { None, Initial, Minor, Serious, Critical, Deadly }

    public class TimeAssignmentDef : Def { public Color color; }

    public static class TimeAssignmentDefOf
    {
        public static TimeAssignmentDef Anything = new TimeAssignmentDef { defName = "Anything", color = new Color(0.5f, 0.5f, 0.5f) };
        public static TimeAssignmentDef Work = new TimeAssignmentDef { defName = "Work", color = new Color(1f, 0.6f, 0.2f) };
        public static TimeAssignmentDef Joy = new TimeAssignmentDef { defName = "Joy", color = new Color(0.6f, 0.3f, 1f) };
        public static TimeAssignmentDef Sleep = new TimeAssignmentDef { defName = "Sleep", color = new Color(0.2f, 0.4f, 1f) };
    }

    public static class StatDefOf
    {
        public static StatDef MentalBreakThreshold = new StatDef { defName = "MentalBreakThreshold", defaultBaseValue = 0.35f };
    }

    public static class JobDefOf
    {
        public static JobDef AttackMelee = new JobDef { defName = "AttackMelee" };
        public static JobDef AttackStatic = new JobDef { defName = "AttackStatic" };
        public static JobDef Wait_Combat = new JobDef { defName = "Wait_Combat" };
        public static JobDef FleeAndCower = new JobDef { defName = "FleeAndCower" };
    }

    public static class HediffDefOf
    {
        public static HediffDef Hypothermia = new HediffDef { defName = "Hypothermia", label = "hypothermia" };
        public static HediffDef Heatstroke = new HediffDef { defName = "Heatstroke", label = "heatstroke" };
    }

    public class InspirationDef : Def { }
    public class FactionDef : Def { public Texture2D FactionIcon; }
    public class Faction { public FactionDef def; public Color Color; }
    public class Precept_Role { public Texture2D Icon; }

    public class Ideo
    {
        public Color Color;
        public Dictionary<Pawn, Precept_Role> roles = new Dictionary<Pawn, Precept_Role>();
        public Precept_Role GetRole(Pawn pawn) => roles.TryGetValue(pawn, out var role) ? role : null;
    }

    public static class QuestUtility
    {
        public static Faction GetExtraMiniFaction(Pawn pawn) => pawn.extraMiniFaction;
        public static Faction GetExtraHomeFaction(Pawn pawn) => pawn.extraHomeFaction;
    }

    public class Pawn_GuestTracker
    {
        public Texture2D icon;
        public Texture2D GetIcon() => icon;
    }

    public class Pawn_TimetableTracker { public TimeAssignmentDef CurrentAssignment = TimeAssignmentDefOf.Anything; }
    public class Need_Mood
    {
        public float CurLevel;
        public float CurLevelPercentage => CurLevel;
    }
    public class Pawn_NeedsTracker { public Need_Mood mood = new Need_Mood(); }
    public class HediffComp_Immunizable : HediffComp { public float Immunity; }
    public class Building_Bed : Thing { public bool Medical; }

    public static class RestUtility
    {
        public static bool InBed(Pawn pawn) => pawn.bed != null;
        public static Building_Bed CurrentBed(Pawn pawn) => pawn.bed;
    }

    /// <summary>
    /// This always divides a full day by the bleed rate. The game instead counts only the blood not
    /// yet lost (one minus the blood-loss severity) and returns int.MaxValue for a near-zero rate.
    /// </summary>
    public static class HealthUtility
    {
        /// <summary>A bleed rate of 1 loses all blood in one day of 60000 ticks.</summary>
        public static int TicksUntilDeathDueToBloodLoss(Pawn pawn) => (int)(60000f / pawn.health.hediffSet.BleedRateTotal);
    }

    public static class PawnNameColorUtility
    {
        public static Color PawnNameColorOf(Pawn pawn) => pawn.nameColor;
    }

    public static class GenDate
    {
        public static int DaysPassed;
    }

    public static class TexUI
    {
        public static readonly Texture2D GrayTextBG = SolidColorMaterials.NewSolidColorTexture(new Color(0.1f, 0.1f, 0.1f, 0.5f));
    }

    /// <summary>Portraits are rendered once per pawn and kept until dirtied.</summary>
    public static class PortraitsCache
    {
        private static readonly Dictionary<Pawn, Texture2D> cache = new Dictionary<Pawn, Texture2D>();
        private static int rendered;

        /// <summary>
        /// Keyed by pawn only here, so the size, camera offset and zoom of later calls are ignored.
        /// The game keeps a separate portrait for each set of these.
        /// </summary>
        public static Texture2D Get(Pawn pawn, Vector2 size, Vector3 cameraOffset, float cameraZoom)
        {
            if (!cache.TryGetValue(pawn, out var tex))
                cache[pawn] = tex = new Texture2D((int)size.x, (int)size.y) { name = "Portrait " + pawn.LabelShortCap + " #" + ++rendered };
            return tex;
        }

        public static void SetDirty(Pawn pawn) => cache.Remove(pawn);
    }

    public static class SelectionDrawer { public static Dictionary<object, float> SelectTimes = new Dictionary<object, float>(); }

    public static class SelectionDrawerUtility
    {
        public static readonly Texture2D SelectedTexGUI = new Texture2D("SelectionBracketGUI");

        /// <summary>Fills the four corners of the rect, clockwise from the top left, each inset by the bracket size.</summary>
        public static void CalculateSelectionBracketPositionsUI(Vector2[] bracketLocs, object obj, Rect rect, Dictionary<object, float> selectTimes, Vector2 textureSize, float jumpDistanceFactor = 1f)
        {
            // selectTimes and jumpDistanceFactor are ignored here, so the brackets stay still. The
            // game pushes them outward for a moment after selection.
            bracketLocs[0] = new Vector2(rect.xMin, rect.yMin);
            bracketLocs[1] = new Vector2(rect.xMax - textureSize.x, rect.yMin);
            bracketLocs[2] = new Vector2(rect.xMax - textureSize.x, rect.yMax - textureSize.y);
            bracketLocs[3] = new Vector2(rect.xMin, rect.yMax - textureSize.y);
        }
    }
}

namespace RimWorld.Planet
{
    public class Caravan { }

    public static class CaravanUtility
    {
        public static bool IsCaravanMember(Pawn pawn) => pawn.caravan != null;
        public static Caravan GetCaravan(Pawn pawn) => pawn.caravan;
    }

    public static class CaravanFormingUtility
    {
        public static bool IsFormingCaravan(Pawn pawn) => pawn.formingCaravan;
    }

    public static class WorldRendererUtility { public static bool WorldRenderedNow; }
    public static class WorldSelectionDrawer { public static Dictionary<object, float> SelectTimes = new Dictionary<object, float>(); }

    public class WorldSelector
    {
        public List<object> SelectedObjects = new List<object>();
        public bool IsSelected(object obj) => SelectedObjects.Contains(obj);
    }
}
