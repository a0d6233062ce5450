/*
 * Holds the mod's persisted options and the enums they use. The constructor copies the Default
 * colors into the live color fields. ExposeData maps every field to a named key through
 * Scribe_Values and uses the same defaults when a key is absent. MoodLevel orders moods from worst
 * to best, and PortraitMode and HidingMode supply the choices offered on the settings screen.
 */
using UnityEngine;
using Verse;

namespace MoodBarPatch
{
    /// <summary>
    /// The mod's saved settings. Fields are public because the settings screen passes them by ref.
    /// </summary>
    public class MoodPatchSettings : ModSettings
    {
        /// <summary>
        /// These are instance fields rather than constants, so Reset and ExposeData can read them.
        /// Changing one alters what fresh settings and resets get.
        /// </summary>
        public Color DefaultExtreme = new Color(0.8f, 0f, 0f);
        public Color DefaultMajor = new Color(1f, 0.4f, 0f);
        public Color DefaultMinor = new Color(1f, 0.85f, 0f);
        public Color DefaultNeutral = new Color(0.6f, 0.6f, 0.6f);
        public Color DefaultContent = new Color(0.2f, 0.75f, 0.2f);
        public Color DefaultHappy = new Color(0.1f, 0.6f, 1f);

        /// <summary>
        /// No initializer: the constructor fills these from the Default fields, and ExposeData
        /// overwrites them when loading.
        /// </summary>
        public Color Extreme, Major, Minor, Neutral, Content, Happy;
        public bool BreakBox = true;
        public bool BreakBoxOnTop;
        public bool NeutralBreakBox;
        public bool ScheduleBox;
        public bool IllnessIcon = true;
        public bool BleedingIcon = true;
        public bool AltLabel;
        public bool ThermalIcon = true;
        public bool ForcePortrait;
        public Color MinorHot = new Color(1, 1, 0, 1);
        public Color SeriousHot = new Color(1, 0.5f, 0, 1);
        public Color MinorCold = new Color(0.5f, 0.5f, 1, 1);
        public Color SeriousCold = new Color(0, 1, 1, 1);
        public PortraitMode PortraitMode = PortraitMode.ShowAll;
        public HidingMode HidingMode;
        public int RefreshRate = 150;

        public MoodPatchSettings()
        {
            Extreme = DefaultExtreme;
            Major = DefaultMajor;
            Minor = DefaultMinor;
            Neutral = DefaultNeutral;
            Content = DefaultContent;
            Happy = DefaultHappy;
        }

        public override void ExposeData()
        {
            // These keys name the values in the stored config, so renaming one makes its saved
            // value fall back to the default given here.
            Scribe_Values.Look(ref Extreme, "Extreme", DefaultExtreme);
            Scribe_Values.Look(ref Major, "Major", DefaultMajor);
            Scribe_Values.Look(ref Minor, "Minor", DefaultMinor);
            Scribe_Values.Look(ref Neutral, "Neutral", DefaultNeutral);
            Scribe_Values.Look(ref Content, "Content", DefaultContent);
            Scribe_Values.Look(ref Happy, "Happy", DefaultHappy);
            Scribe_Values.Look(ref BreakBox, "BreakBox", true);
            // With no default argument, a missing key loads as the type's default: false for these
            // bools and HideAll for HidingMode below.
            Scribe_Values.Look(ref BreakBoxOnTop, "BreakBoxOnTop");
            Scribe_Values.Look(ref NeutralBreakBox, "NeutralBreakBox");
            Scribe_Values.Look(ref ScheduleBox, "ScheduleBox");
            Scribe_Values.Look(ref IllnessIcon, "IllnessIcon", true);
            Scribe_Values.Look(ref BleedingIcon, "BleedingIcon", true);
            Scribe_Values.Look(ref AltLabel, "AltLabel");
            Scribe_Values.Look(ref ThermalIcon, "ThermalIcon", true);
            Scribe_Values.Look(ref ForcePortrait, "ForcePortrait");
            Scribe_Values.Look(ref MinorHot, "MinorHot", new Color(1, 1, 0, 1));
            Scribe_Values.Look(ref SeriousHot, "SeriousHot", new Color(1, 0.5f, 0, 1));
            Scribe_Values.Look(ref MinorCold, "MinorCold", new Color(0.5f, 0.5f, 1, 1));
            Scribe_Values.Look(ref SeriousCold, "SeriousCold", new Color(0, 1, 1, 1));
            Scribe_Values.Look(ref PortraitMode, "PortraitMode", PortraitMode.ShowAll);
            Scribe_Values.Look(ref HidingMode, "HidingMode");
            Scribe_Values.Look(ref RefreshRate, "RefreshRate", 150);
        }
    }

    public enum MoodLevel
    {
        /// <summary>
        /// Ordered from the worst mood to the best.
        /// </summary>
        Extreme,
        Major,
        Minor,
        Neutral,
        Content,
        Happy
    }

    public enum PortraitMode
    {
        /// <summary>
        /// Must stay first, with value 0: the settings screen treats every larger value as a hiding
        /// mode that needs a Hiding Mode choice.
        /// </summary>
        ShowAll, //default
        ShowNone,
        ShowOnlyOnMap,
        ShowOnlyOnScreen,
        ShowOnlyBreaking,
        ShowOnlyTroubled,
    }

    public enum HidingMode
    {
        /// <summary>
        /// First member, so it is the field's default and the value loaded when no HidingMode key
        /// is saved.
        /// </summary>
        HideAll,
        ShowOnlyName,
        ShowNameAndBox,
        ShowNameBoxPortrait,
    }
}
