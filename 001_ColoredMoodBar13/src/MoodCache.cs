/*
 * Holds one pawn's cached colonist-bar drawing state: mood fill and colour, label and health
 * strip, weapon, activity and role icons, illness, temperature, bleeding and gender markers, and
 * portrait placement. A caller checks NeedsUpdate, and each private Do method then refills one
 * group of public fields from the pawn, the mod settings and fields set beforehand
 * (EntryRectAlpha, LabelPos, LabelWidth). Order matters: DoLabelVars refreshes IsDrafted and
 * PawnNameColor, which DoWeaponVars and DrawLabelTexture read. DoIllness and DoBleeding rebuild
 * their rects only when the caller passes rectChanged or alphaChanged, or when their own readings
 * change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse;

namespace ColoredMoodBar13
{
    public class MoodCache
    {
        /// <summary>
        /// Set once from thingIDNumber. It is also the hash code and the seed for the jittered
        /// refresh rate.
        /// </summary>
        public int PawnId;
        /// <summary>
        /// NeedsUpdate subtracts this from DateTime.UtcNow.Ticks and then divides by
        /// TicksPerMillisecond, so the stored value is read as a tick count.
        /// </summary>
        private long LastUpdated; // milliseconds
        private int RefreshRate; //milliseconds
        
        private int ThresholdUpdateCounter = int.MaxValue;
        /// <summary>
        /// Set to 5 when the refresh rate is above 500 ms and to 10 otherwise. A reread happens
        /// once the counter passes this value, so thresholds are read every Max + 2 mood updates:
        /// every 7th update with 5, every 12th with 10.
        /// </summary>
        private readonly int ThresholdUpdateCounterMax;

        public bool HasMood;
        public float CurrentMoodLevelPercent; //0-1 
        public MoodLevel MoodLevel;
        public Texture2D MoodTexture;
        public bool Flag;
        /// <summary>
        /// This alpha is copied into the weapon, name, illness, temperature and gender colours. It
        /// must hold the current value before the Do methods run.
        /// </summary>
        public float EntryRectAlpha;
        public Rect Rect;
        public Rect SmallerRect;
        public Rect BiggerRect;
        public float Thickness;
        /// <summary>
        /// DoMood builds this as a bottom-anchored fill inside the bar whose height follows the
        /// mood percentage.
        /// </summary>
        public Rect Position; //mood size
        public Rect BleedingRect;
        public float BleedingSize;
        public bool BleedingFlash;

        public bool Illness;
        public float IllnessSeverity;
        public Rect IllnessRect;
        public Color IllnessColor;

        public Gender Gender;
        public Rect GenderRect;
        public Color GenderColor;

        public Color DefaultColor;
        public Color DefaultColor2;
        public Rect Rect2;

        public Rect PawnTexturePosition;
        public Vector2 LabelPos;
        public Color MoodColor;

        public bool IsCaravanMember;
        public bool IsCaravanSelected;
        public Caravan Caravan;
        public bool DrawPortrait;
        public bool OnCurrentMap;

        public TimeAssignmentDef Schedule = TimeAssignmentDefOf.Anything;

        /// <summary>
        /// These are cached between stat rereads. Extreme and Major are fixed fractions of
        /// MentalBreakThreshold, recomputed only when the stat value changes.
        /// </summary>
        private float MentalBreakThreshold;
        private float BreakThresholdExtreme;
        private float BreakThresholdMajor;
        public float LabelWidth;

        public bool InCrypto = false;

        private bool InAggroMentalState;
        private bool InMentalState;
        private bool IsIdle;
        private bool IsBurning;
        private bool IsFleeing;
        private bool IsAttacking;
        public string LabelFormingCaravan;
        public string LabelMedicalRest;
        public string LabelSleeping;
        public string LabelFleeing;
        public string LabelAttacking;
        public string LabelIdle;
        public string LabelBurning;
        /// <summary>
        /// DoIconVars clears and refills this list on every call, in the order the icons are added.
        /// </summary>
        public List<IconDrawCall> IconsToDraw = new List<IconDrawCall>();

        public float HealthLevelPercent;
        public Color PawnNameColor;
        public bool IsDrafted;
        public bool IsHumanLike;
        public string PawnLabel;

        /// <summary>
        /// DoLabelVars and DrawLabelTexture set this to true when the draft state flips. Neither of
        /// them clears it.
        /// </summary>
        public bool DraftedChanged;
        public Rect LabelRect;
        public Rect LabelRect2;
        public Rect LabelRect3;
        public Rect LabelRect4;
        public Rect LabelRect5;
        public Rect DraftLine;
        public Texture2D LabelTexture;

        public bool ThermalHot;
        public bool ThermalCold;
        public TemperatureInjuryStage HotSeverity;
        public TemperatureInjuryStage ColdSeverity;
        public Color HotColor;
        public Color ColdColor;
        public Rect HotRect;
        public Rect ColdRect;
        public Rect CryptoRect;

        public Vector2 PawnTextureSize;
        public Vector3 PawnTextureCameraOffset;
        public float PawnTextureCameraZoom = 1.28205f;
        public float Scale;
        public float BarSizeY;
        public bool ScalePortrait = false;
        public float PawnScale;

        public bool ShowWeapon;
        public Rect WeaponRect;
        public Texture2D WeaponTexture;
        public Color WeaponColour;

        public bool ShowExpanded = true;

        /// <summary>
        /// The counter maximum is chosen from the refresh setting at construction and never changes
        /// afterwards. With a setting of 1000 ms the maximum is 5, and the refresh rate is drawn
        /// from 950 to 1049.
        /// </summary>
        public MoodCache(Pawn colonist)
        {
            PawnId = colonist.thingIDNumber;
            if (Main.Settings.RefreshRate > 500)
            {
                ThresholdUpdateCounterMax = 5;
            }
            else
            {
                ThresholdUpdateCounterMax = 10;
            }

            UpdateRefreshRate();
        }

        /// <summary>
        /// Seeding with PawnId gives the same pawn the same rate on every call, while different
        /// pawns get slightly different rates. This spreads their refreshes across frames. With a
        /// setting of 500 the range is Next(475, 525), so 475 to 524, because the upper bound is
        /// exclusive.
        /// </summary>
        public void UpdateRefreshRate()
        {
            var random = new System.Random(PawnId);
            RefreshRate = random.Next((int) (Main.Settings.RefreshRate * 0.95),
                (int) (Main.Settings.RefreshRate * 1.05));
        }

        /// <summary>
        /// Hashing by PawnId makes caches for the same pawn fall in the same hash bucket.
        /// </summary>
        public override int GetHashCode()
        {
            return PawnId;
        }

        /// <summary>
        /// Returns true when more than RefreshRate milliseconds have passed, or when the bar rect
        /// differs in any way from the cached Rect. For example, with a rate of 1000 ms, 1200 ms
        /// elapsed gives true, and 800 ms with an unchanged rect gives false.
        /// </summary>
        public bool NeedsUpdate(Rect rect)
        {
            return ((DateTime.UtcNow.Ticks - LastUpdated) / TimeSpan.TicksPerMillisecond > RefreshRate) || rect != Rect;
        }

        /// <summary>
        /// ShowWeapon is cleared first, so a failure at any check below leaves the weapon hidden.
        /// </summary>
        private void DoWeaponVars(Pawn colonist, Rect rect)
        {
            ShowWeapon = false;
            bool drawWeapon = Main.Settings.DisplayWeapons;
            WeaponShowMode weaponShowMode = Main.Settings.WeaponShowMode;
            float weaponScale = Main.Settings.WeaponShowScale;
            int weaponVerticalOffset = Main.Settings.WeaponPlacementOffset;
            bool hunting = colonist.CurJob?.def == JobDefOf.Hunt;

            if (drawWeapon)
            {
                ThingOwner things = colonist.equipment.GetDirectlyHeldThings();
                // In Drafted mode the weapon shows only while IsDrafted is set, which DoLabelVars
                // refreshes. Only the first directly held thing is considered.
                if (things != null && things.Any() && (weaponShowMode != WeaponShowMode.Drafted || IsDrafted))
                {
                    Thing thing = things[0];
                    if (thing?.def != null && thing.def.IsWeapon && thing.def.uiIcon != null)
                    {
                        // The weapon box is a square of width times scale, centred horizontally on
                        // the bar and placed below it. For a 48-wide bar at scale 1.5 the box is
                        // 72 wide, starts 12 px left of the bar, and sits at the bar's bottom plus
                        // the vertical offset.
                        float weaponSize = rect.width * weaponScale;
                        float weaponDiffV = weaponSize - rect.width;
                        float weaponY = rect.yMax;
                        WeaponRect = new Rect(rect.x - (weaponDiffV / 2), weaponY + weaponVerticalOffset, weaponSize,
                            weaponSize);
                        // Takes the texture of the thing's own material, or the def's UI icon when
                        // that material has no main texture.
                        WeaponTexture = (Texture2D) GraphicUtility
                            .ExtractInnerGraphicFor(thing.Graphic, thing)
                            .MatSingleFor(thing).mainTexture ?? thing.def.uiIcon;
                        // Keeps the thing's draw colour but swaps in the entry alpha.
                        WeaponColour = new Color(thing.DrawColor.r, thing.DrawColor.g, thing.DrawColor.b,
                            EntryRectAlpha);
                        if (WeaponTexture != null)
                        {
                            ShowWeapon = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Computes the label layout in screen coordinates from LabelPos without drawing anything.
        /// DrawLabelTexture repeats the same sizing in local coordinates.
        /// </summary>
        private void DoLabelVars(Pawn colonist)
        {
            HealthLevelPercent = colonist.health.summaryHealth.SummaryHealthPercent;
            PawnNameColor = PawnNameColorUtility.PawnNameColorOf(colonist);
            PawnNameColor.a = EntryRectAlpha;
            bool drafted = colonist.Drafted;
            if (drafted != IsDrafted)
            {
                IsDrafted = drafted;
                DraftedChanged = true;
            }

            // The short name is cut to LabelWidth through the shared label cache. Its measured
            // width then drives every rect below.
            PawnLabel = colonist.LabelShortCap.Truncate(LabelWidth, Main.pawnLabelsCache);
            float a = PawnLabel.GetWidthCached();
            // At a fractional UI scale such as 1.25 the width gets an extra half pixel. The width
            // is then never allowed below 20.
            if (Math.Abs(Math.Round(Prefs.UIScale) - Prefs.UIScale) > float.Epsilon)
            {
                a += 0.5f;
            }

            if (a < 20f)
            {
                a = 20f;
            }

            // The box is centred on LabelPos.x with 4 px padding on each side and is 12 px tall. A
            // measured text width of 40 gives x = LabelPos.x - 24 and a width of 48.
            LabelRect = new Rect(LabelPos.x - a / 2f - 4f, LabelPos.y, a + 8f, 12f);
            if (!colonist.RaceProps.Humanlike)
            {
                LabelRect.y -= 4f;
            }

            // The text rect is the text width wide, starts 2 px above the box and is 100 high. It
            // is snapped to the UI pixel grid only when UIScale / 2 has a fraction, as at 1.5 or
            // 3, but not at 2.
            Rect position = new Rect(LabelRect.center.x - a / 2f, LabelRect.y - 2f, a, 100f);
            LabelRect2 = position;
            float num2 = Prefs.UIScale / 2f;
            if (Prefs.UIScale > 1f && Math.Abs(num2 - Mathf.Floor(num2)) > float.Epsilon)
            {
                LabelRect2.xMin = Widgets.AdjustCoordToUIScalingFloor(position.xMin);
                LabelRect2.yMin = Widgets.AdjustCoordToUIScalingFloor(position.yMin);
                LabelRect2.xMax = Widgets.AdjustCoordToUIScalingCeil(position.xMax + 0.00001f);
                LabelRect2.yMax = Widgets.AdjustCoordToUIScalingCeil(position.yMax + 0.00001f);
            }

            // The health strip exists only below 99.9% health. It is inset by 1 px and its width
            // is scaled by health: at 60% a 46-wide inset becomes 27.6. When health is full,
            // LabelRect3 and LabelRect4 keep their previous values.
            if (HealthLevelPercent < 0.999f)
            {
                LabelRect3 = LabelRect.ContractedBy(1f);
                LabelRect4 = LabelRect3;
                LabelRect4.width *= HealthLevelPercent;
            }

            // The draft underline is a 1 px line across the text width at y + 11, the last row of
            // the 12-high label box.
            if (IsDrafted)
            {
                DraftLine = new Rect(LabelRect.center.x - a / 2f, LabelRect.y + 11f, a, 1f);
            }
        }

        /// <summary>
        /// Renders the label background, health strip, name and draft line into LabelTexture. It
        /// does this by drawing into a temporary RenderTexture and copying the result. The layout
        /// repeats DoLabelVars with the box moved to the origin. It reads PawnNameColor and
        /// HealthLevelPercent from the fields, so DoLabelVars must have run for them to be current.
        /// </summary>
        private void DrawLabelTexture(Pawn colonist)
        {
            float healthLevelPercent = colonist.health.summaryHealth.SummaryHealthPercent;
            bool drafted = colonist.Drafted;
            if (drafted != IsDrafted)
            {
                IsDrafted = drafted;
                DraftedChanged = true;
            }

            PawnLabel = colonist.LabelShortCap.Truncate(LabelWidth, Main.pawnLabelsCache);
            float labelWidth = PawnLabel.GetWidthCached();
            if (Math.Abs(Math.Round(Prefs.UIScale) - Prefs.UIScale) > float.Epsilon)
            {
                labelWidth += 0.5f;
            }

            if (labelWidth < 20f)
            {
                labelWidth = 20f;
            }

            LabelRect = new Rect(LabelPos.x - labelWidth / 2f - 4f, LabelPos.y, labelWidth + 8f, 12f);
            // Drawing uses a rect at (0,0) because the target is the label-sized texture, not the
            // screen.
            Rect position = new Rect(0, 0,
                LabelRect.width,
                LabelRect.height);
            Rect rect3 = new Rect(position.center.x - labelWidth / 2f,
                position.y - 2f, labelWidth, 100f);
            Rect rect2 = rect3;
            float num2 = Prefs.UIScale / 2f;
            if (Prefs.UIScale > 1f && Math.Abs(num2 - Mathf.Floor(num2)) > float.Epsilon)
            {
                rect2.xMin = Widgets.AdjustCoordToUIScalingFloor(rect3.xMin);
                rect2.yMin = Widgets.AdjustCoordToUIScalingFloor(rect3.yMin);
                rect2.xMax = Widgets.AdjustCoordToUIScalingCeil(rect3.xMax + 0.00001f);
                rect2.yMax = Widgets.AdjustCoordToUIScalingCeil(rect3.yMax + 0.00001f);
            }

            // CopyTexture needs matching sizes, so the texture is made anew whenever the label
            // size changes.
            if (LabelTexture == null || LabelTexture.width != (int) LabelRect.width ||
                LabelTexture.height != (int) LabelRect.height)
                LabelTexture = new Texture2D((int) LabelRect.width, (int) LabelRect.height, TextureFormat.ARGB32,
                    false);

            // The active render target is saved here and restored after the copy, so the GUI calls
            // in between draw into the temporary texture.
            RenderTexture previousActive = RenderTexture.active;
            RenderTexture label = new RenderTexture((int) LabelRect.width, (int) LabelRect.height, 16,
                RenderTextureFormat.ARGB32);
            RenderTexture.active = label;
            Text.Font = GameFont.Tiny;
            GUI.color = new Color(1f, 1f, 1f, EntryRectAlpha);
            GUI.DrawTexture(position, TexUI.GrayTextBG);
            if (HealthLevelPercent < 0.999f)
            {
                Rect barRect = position.ContractedBy(1f);
                Rect healthRect = barRect;
                healthRect.width *= healthLevelPercent;
                GUI.DrawTexture(barRect, BaseContent.ClearTex);
                GUI.DrawTexture(healthRect, GenMapUI2.OverlayHealthTex);
            }

            GUI.color = PawnNameColor;
            Text.Anchor = TextAnchor.UpperCenter;
            GUI.Label(rect2, PawnLabel, Text.CurFontStyle);
            if (IsDrafted)
            {
                GUI.DrawTexture(new Rect(position.center.x - labelWidth / 2f, position.y + 11f,
                    labelWidth, 1f), BaseContent.WhiteTex);
            }

            // Resets the GUI colour, anchor and font to their usual defaults, so drawing after
            // this call is not affected by the label settings.
            GUI.color = Color.white;
            Text.Anchor = TextAnchor.UpperLeft;
            Text.Font = GameFont.Small;
            Graphics.CopyTexture(label, LabelTexture);
            RenderTexture.active = previousActive;
            // The temporary render texture is released and destroyed on every call. Only
            // LabelTexture persists between calls.
            label.Release();
            UnityEngine.Object.Destroy(label);
        }

        /// <summary>
        /// Rebuilds the icon list from scratch, and a dead pawn ends up with an empty list. The
        /// list holds, in order: forming caravan; one activity state chosen by priority; burning;
        /// inspiration; then a slave icon, an ideology role icon, or an extra faction icon.
        /// </summary>
        private void DoIconVars(Pawn colonist)
        {
            IconsToDraw.Clear();

            if (colonist.Dead) return;

            // Counts as attacking during melee or static attack jobs, or during a combat wait
            // whose busy stance has a valid focus target.
            bool attack = false;
            if (colonist.CurJob != null)
            {
                JobDef jobDef = colonist.CurJob.def;
                attack = jobDef == JobDefOf.AttackMelee || jobDef == JobDefOf.AttackStatic ||
                         (jobDef == JobDefOf.Wait_Combat && (colonist.stances.curStance is Stance_Busy busy &&
                                                             busy.focusTarg.IsValid));
            }

            if (colonist.IsFormingCaravan())
                IconsToDraw.Add(new IconDrawCall(Main.Icon_FormingCaravan, "ActivityIconFormingCaravan".Translate()));
            // Only the first matching state in this chain adds an icon. For example, a pawn in a
            // non-aggressive mental state who is also asleep shows only the mental-state icon.
            if (colonist.InAggroMentalState)
            {
                IconsToDraw.Add(new IconDrawCall(Main.Icon_MentalStateAggro, colonist.MentalStateDef.LabelCap));
                InAggroMentalState = true;
            }
            else if (colonist.InMentalState)
            {
                IconsToDraw.Add(new IconDrawCall(Main.Icon_MentalStateNonAggro, colonist.MentalStateDef.LabelCap));
                InMentalState = true;
            }
            else if (colonist.InBed() && colonist.CurrentBed().Medical)
                IconsToDraw.Add(new IconDrawCall(Main.Icon_MedicalRest, "ActivityIconMedicalRest".Translate()));
            else if (colonist.CurJob != null && colonist.jobs.curDriver.asleep)
                IconsToDraw.Add(new IconDrawCall(Main.Icon_Sleeping, "ActivityIconSleeping".Translate()));
            else if (colonist.CurJob != null && colonist.CurJob.def == JobDefOf.FleeAndCower)
            {
                IconsToDraw.Add(new IconDrawCall(Main.Icon_Fleeing, "ActivityIconFleeing".Translate()));
                IsFleeing = true;
            }
            else if (attack)
            {
                IconsToDraw.Add(new IconDrawCall(Main.Icon_Attacking, "ActivityIconAttacking".Translate()));
                IsAttacking = true;
            }
            else if (colonist.mindState.IsIdle && GenDate.DaysPassed >= 1)
            {
                IconsToDraw.Add(new IconDrawCall(Main.Icon_Idle, "ActivityIconIdle".Translate()));
                IsIdle = true;
            }

            if (colonist.IsBurning())
            {
                IconsToDraw.Add(new IconDrawCall(Main.Icon_Burning, "ActivityIconBurning".Translate()));
                IsBurning = true;
            }

            if (colonist.Inspired)
                IconsToDraw.Add(new IconDrawCall(Main.Icon_Inspired, colonist.InspirationDef.LabelCap));

            // Slaves show their guest icon instead of a role or faction icon. Other pawns show
            // their ideology role icon tinted in the ideology colour. Without a role, they show
            // the extra mini faction, or else the extra home faction, tinted in the faction
            // colour.
            if (colonist.IsSlaveOfColony)
            {
                IconsToDraw.Add(new IconDrawCall(colonist.guest.GetIcon()));
            }
            else
            {
                bool addedIdeo = false;
                if (colonist.Ideo != null)
                {
                    Ideo ideo = colonist.Ideo;
                    Precept_Role role = ideo.GetRole(colonist);
                    if (role != null)
                    {
                        IconsToDraw.Add(new IconDrawCall(role.Icon, null, ideo.Color));
                        addedIdeo = true;
                    }
                }

                if (!addedIdeo)
                {
                    Faction faction = null;
                    if (colonist.HasExtraMiniFaction())
                        faction = colonist.GetExtraMiniFaction();
                    else if (colonist.HasExtraHomeFaction())
                        faction = colonist.GetExtraHomeFaction();

                    if (faction != null)
                        IconsToDraw.Add(new IconDrawCall(faction.def.FactionIcon, null, faction.Color));
                }
            }
        }

        /// <summary>
        /// The previous values are kept in locals so that colours and rects are rebuilt only on
        /// change. When both the illness and the thermal setting are off, all illness and thermal
        /// fields keep their last values.
        /// </summary>
        private void DoIllness(Pawn colonist, ref Rect rect, ref bool rectChanged, ref bool alphaChanged,
            ref float scale)
        {
            bool illness = Illness;
            float illnessSeverity = IllnessSeverity;

            bool therm = ThermalHot;
            bool thermC = ThermalCold;
            TemperatureInjuryStage therms = HotSeverity;
            TemperatureInjuryStage thermsC = ColdSeverity;

            if (Main.Settings.IllnessIcon || Main.Settings.ThermalIcon)
            {
                // Cleared before the scan, so a pawn who has recovered reads as healthy this time.
                IllnessSeverity = 0;
                Illness = false;
                HotSeverity = TemperatureInjuryStage.None;
                ColdSeverity = TemperatureInjuryStage.None;
                ThermalHot = false;
                ThermalCold = false;

                for (int i = 0; i < colonist.health.hediffSet.hediffs.Count; i++)
                {
                    int severity = 0;
                    Hediff hediff = colonist.health.hediffSet.hediffs[i];
                    HediffWithComps hediffWithComps = hediff as HediffWithComps;

                    if (Main.Settings.IllnessIcon)
                    {
                        // An illness is a visible, non-injury, non-missing-part condition that can
                        // develop immunity and is not yet fully immune. If it has no immunizable
                        // comp, Illness is set but its severity stays 0, and the colour switch
                        // below then sets nothing.
                        if (hediffWithComps != null && !(hediffWithComps is Hediff_Injury) &&
                            !(hediffWithComps is Hediff_MissingPart) &&
                            hediffWithComps.Visible && hediffWithComps.def != null &&
                            hediffWithComps.def.PossibleToDevelopImmunityNaturally() &&
                            !hediffWithComps.FullyImmune())
                        {
                            Illness = true;
                            HediffComp_Immunizable immunizable = hediffWithComps.TryGetComp<HediffComp_Immunizable>();
                            if (immunizable != null)
                            {
                                float sev = hediffWithComps.Severity;
                                float imm = immunizable.Immunity;
                                // Severity is compared with immunity. For example, 0.9 against 0.5
                                // gives 4; 0.5 against 0.3 gives 3; 0.42 against 0.45 gives 2,
                                // because it is within 0.05; and 0.2 against 0.45 gives 1.
                                if (sev >= imm)
                                {
                                    if (sev > 0.8f)
                                    {
                                        severity = 4;
                                    }
                                    else
                                    {
                                        severity = 3;
                                    }
                                }
                                else if (sev > imm - 0.05)
                                {
                                    severity = 2;
                                }
                                else
                                {
                                    severity = 1;
                                }
                            }
                        }

                        // The highest severity over all hediffs is kept.
                        if (severity > IllnessSeverity)
                        {
                            IllnessSeverity = severity;
                        }
                    }

                    if (Main.Settings.ThermalIcon)
                    {
                        if (hediff != null && hediff.def != null)
                        {
                            // Only stage indexes above 1 count, and the index is cast straight to
                            // TemperatureInjuryStage. If several such hediffs exist, the last one
                            // in the list wins.
                            if (hediff.def == HediffDefOf.Hypothermia && hediff.CurStageIndex > 1)
                            {
                                ThermalCold = true;
                                ColdSeverity = (TemperatureInjuryStage) hediff.CurStageIndex;
                            }

                            if (hediff.def == HediffDefOf.Heatstroke && hediff.CurStageIndex > 1)
                            {
                                ThermalHot = true;
                                HotSeverity = (TemperatureInjuryStage) hediff.CurStageIndex;
                            }
                        }
                    }
                }

                // Levels 1 to 3 map to green, yellow and red at the entry alpha. Level 4 is red
                // with full alpha, so it stays opaque even on a dimmed entry.
                if (Illness && (IllnessSeverity != illnessSeverity || alphaChanged))
                {
                    switch (IllnessSeverity)
                    {
                        case 1f:
                            IllnessColor = new Color(0f, 1f, 0f, EntryRectAlpha);
                            break;
                        case 2f:
                            IllnessColor = new Color(1f, 1f, 0f, EntryRectAlpha);
                            break;
                        case 3f:
                            IllnessColor = new Color(1f, 0f, 0f, EntryRectAlpha);
                            break;
                        case 4f:
                            IllnessColor = new Color(1f, 0f, 0f);
                            break;
                    }
                }

                // Critical and Deadly reuse the serious colour with its alpha from the settings,
                // not the entry alpha. The cold switch below follows the same rule.
                if (ThermalHot && (HotSeverity != therms || alphaChanged))
                {
                    switch (HotSeverity)
                    {
                        case TemperatureInjuryStage.Minor:
                            HotColor = Main.Settings.MinorHot;
                            HotColor.a = EntryRectAlpha;
                            break;
                        case TemperatureInjuryStage.Serious:
                            HotColor = Main.Settings.SeriousHot;
                            HotColor.a = EntryRectAlpha;
                            break;
                        case TemperatureInjuryStage.Critical:
                        case TemperatureInjuryStage.Deadly:
                            HotColor = Main.Settings.SeriousHot;
                            break;
                    }
                }

                if (ThermalCold && (ColdSeverity != thermsC || alphaChanged))
                {
                    switch (ColdSeverity)
                    {
                        case TemperatureInjuryStage.Minor:
                            ColdColor = Main.Settings.MinorCold;
                            ColdColor.a = EntryRectAlpha;
                            break;
                        case TemperatureInjuryStage.Serious:
                            ColdColor = Main.Settings.SeriousCold;
                            ColdColor.a = EntryRectAlpha;
                            break;
                        case TemperatureInjuryStage.Critical:
                        case TemperatureInjuryStage.Deadly:
                            ColdColor = Main.Settings.SeriousCold;
                            break;
                    }
                }
            }

            // The icons are laid out left to right from the bar origin: a square illness icon,
            // then half-width hot and cold icons. At a scale of 1 that gives 16x16 and 8x16. An
            // icon that goes away moves the ones after it back.
            float rectHeight = 16f * scale;
            float rectWidthThermal = rectHeight / 2;
            float rectX = rect.x;
            float rectY = rect.y;

            // The icon block is re-laid out when the bar rect moves while an icon is shown, when
            // an icon appears, or when illness or heat disappears. Rects of icons that are no
            // longer shown are left as they were.
            if ((Illness && (rectChanged || illness != Illness)) ||
                (ThermalHot && (rectChanged || therm != ThermalHot)) ||
                (ThermalCold && (rectChanged || thermC != ThermalCold)) ||
                (illness && !Illness) || (therm && !ThermalHot))
            {
                // With all three icons at scale 1 and a bar at x = 100, illness covers 100–116,
                // heat 116–124 and cold 124–132.
                if (Illness)
                {
                    IllnessRect = new Rect(rectX, rectY, rectHeight, rectHeight);
                    rectX += rectHeight;
                }

                if (ThermalHot)
                {
                    HotRect = new Rect(rectX, rectY, rectWidthThermal, rectHeight);
                    rectX += rectWidthThermal;
                }

                if (ThermalCold)
                {
                    ColdRect = new Rect(rectX, rectY, rectWidthThermal, rectHeight);
                }
            }

            // Gender colour and position are recomputed only when the bar rect or the alpha
            // changed.
            if (Main.Settings.ShowGender && (rectChanged || alphaChanged))
            {
                Gender = colonist.gender;
                // The gender icon sits one icon height above the bar, at the x where the illness
                // and hot icons end, whether or not the icon block above was rebuilt in this call.
                GenderRect = new Rect(rect.x + (Illness ? rectHeight : 0f) + (ThermalHot ? rectWidthThermal : 0f),
                    rectY - rectHeight, rectHeight, rectHeight);
                switch (Gender)
                {
                    case Gender.Male:
                        GenderColor = Main.Settings.MaleColor;
                        break;
                    case Gender.Female:
                        GenderColor = Main.Settings.FemaleColor;
                        break;
                    default:
                        GenderColor = Main.Settings.NeutColor;
                        break;
                }

                GenderColor.a = EntryRectAlpha;
            }
        }

        /// <summary>
        /// Sizes the bleeding icon by the ticks left until death from blood loss, and pins it to
        /// the bar's top-right corner.
        /// </summary>
        private void DoBleeding(Pawn colonist, ref Rect rect, ref bool rectChanged, ref bool alphaChanged,
            ref float scale)
        {
            float bleedingSize = BleedingSize;

            if (Main.Settings.BleedingIcon && colonist.health.hediffSet.BleedRateTotal > 0)
            {
                int num = HealthUtility.TicksUntilDeathDueToBloodLoss(colonist);
                BleedingFlash = false;

                // Under 7500 ticks the icon is 20 and flashes; under 20000 it is 20; under 60000
                // it is 16; otherwise it is 12, each times the scale. For example, 15000 ticks on
                // a 48-wide bar at x = 100 and scale 1 gives a 20 px icon at x = 128.
                if (num < 7500)
                {
                    BleedingSize = 20f * scale;
                    BleedingFlash = true;
                }
                else if (num < 20000)
                {
                    BleedingSize = 20f * scale;
                }
                else if (num < 60000)
                {
                    BleedingSize = 16f * scale;
                }
                else
                {
                    BleedingSize = 12f * scale;
                }

                if (rectChanged || bleedingSize != BleedingSize)
                    BleedingRect = new Rect(rect.x + rect.width - BleedingSize, rect.y, BleedingSize,
                        BleedingSize);
            }
            else
            {
                // A size of 0 marks "not bleeding". When bleeding resumes, the new size differs
                // from 0, which forces the rect to be rebuilt.
                BleedingSize = 0;
            }
        }

        /// <summary>
        /// A pawn without a mood need gets HasMood false and the neutral texture. MoodColor keeps
        /// its previous value in that case.
        /// </summary>
        private void DoMood(Pawn colonist, ref Rect rect)
        {
            if (colonist.needs != null && colonist.needs.mood != null)
            {
                HasMood = true;
                float curInstantLevel = colonist.needs.mood.CurLevel;
                CurrentMoodLevelPercent = colonist.needs.mood.CurLevelPercentage;
                // The fill is inset 2 px and grows from the bottom. A 48-high bar at y = 0 at 25%
                // mood gives an 11 px fill from y = 35 to y = 46.
                Position = rect.ContractedBy(2);
                float height = Position.height * CurrentMoodLevelPercent;
                Position.yMin = Position.yMax - height;
                Position.height = height;

                // MentalBreakThreshold is a stat lookup, so it is only reread after the counter
                // goes past its maximum. Between rereads the cached thresholds are used. The
                // counter starts past its maximum, so the first update reads them.
                if (ThresholdUpdateCounter > ThresholdUpdateCounterMax)
                {
                    float threshold = colonist.GetStatValue(StatDefOf.MentalBreakThreshold);
                    if (threshold != MentalBreakThreshold)
                    {
                        BreakThresholdExtreme = threshold * Main.ExtremeBreakMoodFraction;
                        BreakThresholdMajor = threshold * Main.MajorBreakMoodFraction;
                        MentalBreakThreshold = threshold;
                    }

                    ThresholdUpdateCounter = 0;
                }
                else
                {
                    ThresholdUpdateCounter++;
                }

                // The checks run from the lowest band upward, so the first band whose upper bound
                // the level does not exceed wins. A level of 0.7 above the break threshold is
                // Content, and a level of 0.95 is Happy.
                if (curInstantLevel <= BreakThresholdExtreme)
                {
                    MoodLevel = MoodLevel.Extreme;
                    MoodTexture = Main.extremeBreakTex;
                    MoodColor = Main.Settings.Extreme;
                }
                else if (curInstantLevel <= BreakThresholdMajor)
                {
                    MoodLevel = MoodLevel.Major;
                    MoodTexture = Main.majorBreakTex;
                    MoodColor = Main.Settings.Major;
                }
                else if (curInstantLevel <= MentalBreakThreshold)
                {
                    MoodLevel = MoodLevel.Minor;
                    MoodTexture = Main.minorBreakTex;
                    MoodColor = Main.Settings.Minor;
                }
                else if (curInstantLevel <= 0.65f)
                {
                    MoodLevel = MoodLevel.Neutral;
                    MoodTexture = Main.neutralTex;
                    MoodColor = Main.Settings.Neutral;
                }
                else if (curInstantLevel <= 0.9f)
                {
                    MoodLevel = MoodLevel.Content;
                    MoodTexture = Main.contentTex;
                    MoodColor = Main.Settings.Content;
                }
                else
                {
                    MoodLevel = MoodLevel.Happy;
                    MoodTexture = Main.happyTex;
                    MoodColor = Main.Settings.Happy;
                }
            }
            else
            {
                HasMood = false;
                MoodLevel = MoodLevel.Neutral;
                MoodTexture = Main.neutralTex;
            }
        }

        /// <summary>
        /// Caps the alpha at 0.4 and clears OnCurrentMap when the pawn's map is not the current map
        /// or the world view is shown. A pawn with no map is dimmed only while the world view is
        /// hidden. An alpha of 1 becomes 0.4; an alpha of 0.3 stays 0.3.
        /// </summary>
        private float ApplyEntryInAnotherMapAlphaFactor(Map map, float alpha)
        {
            OnCurrentMap = true;
            if (map == null)
            {
                if (!WorldRendererUtility.WorldRenderedNow)
                {
                    alpha = Mathf.Min(alpha, 0.4f);
                    OnCurrentMap = false;
                }
            }
            else if (map != Find.CurrentMap || WorldRendererUtility.WorldRenderedNow)
            {
                alpha = Mathf.Min(alpha, 0.4f);
                OnCurrentMap = false;
            }

            return alpha;
        }

        public Rect GetPawnTextureRect(Vector2 pos)
        {
            // The fixed 46x75 portrait is scaled and raised by (75 - 48) times Scale. Its bottom
            // therefore sits 48 * Scale - 1 below pos, and the result is then inset by 1 px.
            if (ScalePortrait)
            {
                const int PortraitWidthScaled = 46;
                const int PortraitHeightScaled = 75;

                float x = pos.x;
                float y = pos.y;

                Vector2 colPortraitScaled = new Vector2(PortraitWidthScaled, PortraitHeightScaled);
                return new Rect(x + 1,
                    y - 1 - ((colPortraitScaled.y - 48) * Scale),
                    colPortraitScaled.x * Scale,
                    colPortraitScaled.y * Scale).ContractedBy(1);
            }
            else
            {
                // The portrait is sized by PawnTextureSize times Scale, with its bottom at pos.y +
                // BarSizeY - 1 before the 1 px inset.
                float x = pos.x;
                float y = pos.y;

                Vector2 size = PawnTextureSize;
                Vector2 vector2 = size * Scale;
                return new Rect(x + 1,
                    y - (vector2.y - BarSizeY) - 1,
                    vector2.x,
                    vector2.y).ContractedBy(1);
            }
        }

        /// <summary>
        /// Reads box size and camera offset by reflection from settings held in Main. PawnBoxHeight
        /// is used as the width, and the height is that width times a fixed factor.
        /// </summary>
        public Rect GetPawnTextureRectCG(Vector2 pos)
        {
            float x = pos.x;
            float y = pos.y;

            float width = (float) Main.CGModSettings.GetField("PawnBoxHeight").GetValue(Main.CGModSettingsInstance);
            float height = width * 1.630435f;
            Vector2 size = new Vector2((float) width, (float) height);
            Vector2 vector2 = size * Scale;
            Rect outRect = new Rect(x + 1,
                y - (vector2.y - BarSizeY) - 1,
                vector2.x, vector2.y).ContractedBy(1);

            // When the camera Z offset is negative and the portrait is shorter than the bar, the z
            // of a static camera offset field on another type is set to 0 through reflection. This
            // changes shared state on every such call. The rect is then raised by its height times
            // |Z| times PawnScale.
            if ((float) Main.CGModSettings.GetField("PawnCameraOffsetZ").GetValue(Main.CGModSettingsInstance) < 0 &&
                height < BarSizeY)
            {
                Vector3 offset = (Vector3) Main.CGColonistBarColonistDrawer.GetField("PawnTextureCameraOffset")
                    .GetValue(null);
                offset.z = 0;
                Main.CGColonistBarColonistDrawer.GetField("PawnTextureCameraOffset").SetValue(null, offset);
                outRect.y -=
                    outRect.height *
                    Math.Abs(
                        (float) Main.CGModSettings.GetField("PawnCameraOffsetZ").GetValue(Main.CGModSettingsInstance)) *
                    PawnScale;
            }

            return outRect;
        }
    }
}
