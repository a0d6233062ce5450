/*
 * Builds the mod's page in RimWorld's mod settings. The constructor loads the saved
 * MoodPatchSettings and builds name-to-value maps for the two mode enums. DoSettingsWindowContents
 * redraws the whole scrollable form on every GUI frame. Widgets write straight into the settings
 * object, through ref fields or setter lambdas, so edits take effect in memory at once. The Reset
 * and Apply buttons also reach into static state on Main, replacing its mood textures and clearing
 * its MoodCache.
 */
using System.Collections.Generic;
using UnityEngine;
using Verse;

using SettingsHelper;
using ColoredMoodBar11;

namespace MoodBarPatch
{
    public class MoodPatchMod : Mod
    {
        /// <summary>
        /// Instance returned by GetSettings in the constructor; every widget below reads and writes
        /// this object.
        /// </summary>
        MoodPatchSettings settings;

        /// <summary>
        /// Maps each enum member's name to its value. It is built once in the constructor and
        /// passed to the radio lists.
        /// </summary>
        Dictionary<string, PortraitMode> PortraitModes;
        Dictionary<string, HidingMode> HidingModes;

        /// <summary>
        /// Scroll offset kept across frames, so the form does not jump back to the top on each
        /// redraw.
        /// </summary>
        Vector2 ScrollPosition = Vector2.zero;
        Listing_Standard listingStandard = new Listing_Standard();
        /// <summary>
        /// Content height measured at the end of the previous frame; 500 is only the first-frame
        /// value before any measurement exists.
        /// </summary>
        private float _height = 500;

        public MoodPatchMod(ModContentPack content) : base(content)
        {
            settings = GetSettings<MoodPatchSettings>();

            PortraitModes = new Dictionary<string, PortraitMode>();
            // Neither enum has members that share a value, so each name appears once and Add does
            // not meet a duplicate key.
            foreach (PortraitMode foo in System.Enum.GetValues(typeof(PortraitMode)))
            {
                PortraitModes.Add(System.Enum.GetName(typeof(PortraitMode), foo), foo);
            }

            HidingModes = new Dictionary<string, HidingMode>();
            foreach (HidingMode foo in System.Enum.GetValues(typeof(HidingMode)))
            {
                HidingModes.Add(System.Enum.GetName(typeof(HidingMode), foo), foo);
            }
        }

        public override void DoSettingsWindowContents(Rect inRect)
        {
            Rect viewRect = inRect.AtZero();
            // The scroll view's inner rect uses last frame's measured height. The scrollbar range
            // therefore lags one frame behind content changes, such as the Hiding Mode list
            // appearing.
            viewRect.height = _height;

            Widgets.BeginScrollView(inRect, ref ScrollPosition, viewRect, true);

            GUI.BeginGroup(viewRect);

            // Raised only after the scroll view has been set up with the measured height. This
            // keeps the listing itself from clipping its rows.
            viewRect.height = 9999;
            listingStandard.Begin(viewRect.ContractedBy(20));

            ListingStandardHelper.AddColorPickerButton(listingStandard, "Extreme Break Color", settings.Extreme, s => settings.Extreme = s);
            ListingStandardHelper.AddColorPickerButton(listingStandard, "Major Break Color", settings.Major, s => settings.Major = s);
            ListingStandardHelper.AddColorPickerButton(listingStandard, "Minor Break Color", settings.Minor, s => settings.Minor = s);
            ListingStandardHelper.AddColorPickerButton(listingStandard, "Neutral Color", settings.Neutral, s => settings.Neutral = s);
            ListingStandardHelper.AddColorPickerButton(listingStandard, "Content Color", settings.Content, s => settings.Content = s);
            ListingStandardHelper.AddColorPickerButton(listingStandard, "Happy Color", settings.Happy, s => settings.Happy = s);
            listingStandard.Gap();

            listingStandard.CheckboxLabeled("Include Break Box", ref settings.BreakBox, "BreakBox");
            listingStandard.CheckboxLabeled("Break Box On Top", ref settings.BreakBoxOnTop, "BreakBoxOnTop");
            listingStandard.CheckboxLabeled("Neutral Break Box", ref settings.NeutralBreakBox, "NeutralBreakBox");
            listingStandard.CheckboxLabeled("Schedule Box", ref settings.ScheduleBox, "ScheduleBox");
            listingStandard.CheckboxLabeled("Illness Icon", ref settings.IllnessIcon, "IllnessIcon");
            listingStandard.CheckboxLabeled("Bleeding Icon", ref settings.BleedingIcon, "BleedingIcon");

            listingStandard.CheckboxLabeled("Alternate Label (Faster But Experimental)", ref settings.AltLabel, "AltLabel");

            listingStandard.GapLine();

            listingStandard.CheckboxLabeled("Thermal Icon", ref settings.ThermalIcon, "ThermalIcon");
            ListingStandardHelper.AddColorPickerButton(listingStandard, "Minor Hot Color", settings.MinorHot, s => settings.MinorHot = s);
            ListingStandardHelper.AddColorPickerButton(listingStandard, "Serious Hot Color", settings.SeriousHot, s => settings.SeriousHot = s);
            ListingStandardHelper.AddColorPickerButton(listingStandard, "Minor Cold Color", settings.MinorCold, s => settings.MinorCold = s);
            ListingStandardHelper.AddColorPickerButton(listingStandard, "Serious Cold Color", settings.SeriousCold, s => settings.SeriousCold = s);

            listingStandard.GapLine();

            ListingStandardHelper.AddLabeledRadioList(listingStandard, "Portrait Mode", PortraitModes, ref settings.PortraitMode);
            // Relies on ShowAll being the lowest PortraitMode value: every other mode reveals the
            // Hiding Mode choice, and reordering the enum would change which modes do.
            if (settings.PortraitMode > PortraitMode.ShowAll)
                ListingStandardHelper.AddLabeledRadioList(listingStandard, "Hiding Mode", HidingModes, ref settings.HidingMode);
            listingStandard.GapLine();

            // The label shows the value from before this frame's slider move. The slider's float
            // result is truncated to whole milliseconds within 15 to 2000.
            listingStandard.Label("Refresh Rate - " + settings.RefreshRate + "ms");
            settings.RefreshRate = (int)listingStandard.Slider(settings.RefreshRate, 15, 2000);
            listingStandard.GapLine();

            // Reset changes only the settings fields; this method rebuilds the six mood textures
            // on Main from them only in the Apply Now branch below.
            if (listingStandard.ButtonTextLabeled("Reset To Default", "Reset"))
            {
                settings.Extreme = settings.DefaultExtreme;
                settings.Major = settings.DefaultMajor;
                settings.Minor = settings.DefaultMinor;
                settings.Neutral = settings.DefaultNeutral;
                settings.Content = settings.DefaultContent;
                settings.Happy = settings.DefaultHappy;
                settings.BreakBox = true;
                settings.BreakBoxOnTop = false;
                settings.NeutralBreakBox = false;
                settings.ScheduleBox = false;
                settings.IllnessIcon = true;
                settings.BleedingIcon = true;

                settings.ThermalIcon = true;
                settings.MinorHot = new Color(1, 1, 0, 1);
                settings.SeriousHot = new Color(1, 0.5f, 0, 1);
                settings.MinorCold = new Color(0.5f, 0.5f, 1, 1);
                settings.SeriousCold = new Color(0, 1, 1, 1);

                settings.RefreshRate = 150;
                settings.PortraitMode = PortraitMode.ShowAll;

                Main.MoodCache.Clear();
            }

            listingStandard.Gap();
            if (listingStandard.ButtonTextLabeled("Apply Now", "Apply"))
            {
                // Old textures are destroyed before they are replaced, so each Apply releases the
                // previous Unity objects instead of piling them up.
                Object.Destroy(Main.extremeBreakTex);
                Object.Destroy(Main.majorBreakTex);
                Object.Destroy(Main.minorBreakTex);
                Object.Destroy(Main.neutralTex);
                Object.Destroy(Main.contentTex);
                Object.Destroy(Main.happyTex);

                Main.extremeBreakTex = SolidColorMaterials.NewSolidColorTexture(settings.Extreme);
                Main.majorBreakTex = SolidColorMaterials.NewSolidColorTexture(settings.Major);
                Main.minorBreakTex = SolidColorMaterials.NewSolidColorTexture(settings.Minor);
                Main.neutralTex = SolidColorMaterials.NewSolidColorTexture(settings.Neutral);
                Main.contentTex = SolidColorMaterials.NewSolidColorTexture(settings.Content);
                Main.happyTex = SolidColorMaterials.NewSolidColorTexture(settings.Happy);
                Main.MoodCache.Clear();
            }

            // Reserves a final 25-pixel strip. Its bottom edge includes the 20-pixel top margin
            // from ContractedBy and becomes next frame's scroll content height.
            _height = listingStandard.GetRect(25f).yMax;

            listingStandard.End();
            GUI.EndGroup();
            Widgets.EndScrollView();

            base.DoSettingsWindowContents(inRect);
        }

        /// <summary>
        /// Name RimWorld shows for this page in its list of mod settings.
        /// </summary>
        public override string SettingsCategory()
        {
            return "CM Color Coded Mood Bar";
        }
    }
}
