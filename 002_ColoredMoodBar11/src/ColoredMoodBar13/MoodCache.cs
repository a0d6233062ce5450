/*
 * Holds the drawing state for one colonist bar entry, so the bar can reuse computed rects, colors,
 * textures and icon lists between frames. A caller checks NeedsUpdate with the entry rect, and
 * when it returns true, Update recomputes the state and records the time. For a living pawn,
 * Update runs DoMood, DoBleeding, DoIllness and DoIconVars. For every pawn it then runs
 * DoLabelVars and picks whether to draw the portrait. DoLabelVars reads LabelPos and LabelWidth,
 * which Update caches only when the entry rect changes. The portrait choice reads the mood level
 * and activity flags set earlier in the same call, so the order of the steps matters.
 */
using RimWorld;
using RimWorld.Planet;
using System;
using System.Collections.Generic;
using UnityEngine;
using Verse;
using ColoredMoodBar11;
using MoodBarPatch;

namespace ColoredMoodBar13
{
    public class MoodCache
    {
        /// <summary>
        /// Taken from the pawn's thing ID. It seeds the refresh jitter and is also the hash code.
        /// </summary>
        public int PawnId;
        /// <summary>
        /// UTC ticks at the end of the last Update. It is zero before the first Update, which makes
        /// the first NeedsUpdate call return true.
        /// </summary>
        private long LastUpdated;
        /// <summary>
        /// Milliseconds between updates, jittered per pawn by UpdateRefreshRate.
        /// </summary>
        private int RefreshRate;
        private int ThresholdUpdateCounter = int.MaxValue;
        /// <summary>
        /// Set once in the constructor. Break thresholds are re-read once every
        /// ThresholdUpdateCounterMax + 2 DoMood calls: 7 calls apart for 5, and 12 for 10.
        /// </summary>
        private readonly int ThresholdUpdateCounterMax;
        public bool HasMood;
		public float CurrentMoodLevelPercent;
		public MoodLevel MoodLevel;
        public Texture2D MoodTexture;
        /// <summary>
        /// True when the pawn, or its corpse once dead, is in the current selection.
        /// </summary>
        public bool Flag;
        /// <summary>
        /// Alpha for the whole entry, after the other-map cap and the reordering halving. Most
        /// colors built during an update copy it.
        /// </summary>
        public float EntryRectAlpha;
        public Rect Rect;
        public Rect SmallerRect;
        public Rect BiggerRect;
        public float Thickness;
        public Rect Position;
        public Rect BleedingRect;
        public float BleedingSize;
        public bool BleedingFlash;
        public bool Illness;
        public float IllnessSeverity;
        public Rect IllnessRect;
        public Color IllnessColor;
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
		/// <summary>
		/// Mood levels at or below these three values mark Minor, Extreme and Major break risk.
		/// Extreme and Major are the stat scaled by fractions from Main.
		/// </summary>
		private float MentalBreakThreshold;
		private float BreakThresholdExtreme;
		private float BreakThresholdMajor;
		public float LabelWidth;
		public bool InAggroMentalState;
		public bool InMentalState;
		public bool IsIdle;
        public bool IsBurning;
        public bool IsFleeing;
        public bool IsAttacking;
        public string LabelFormingCaravan;
        public string LabelMedicalRest;
        public string LabelSleeping;
        public string LabelFleeing;
        public string LabelAttacking;
        public string LabelIdle;
        public string LabelBurning;
        public string MentalStateLabel;
        public string InspiredLabel;
        public bool IsFormingCaravan;
        public bool InMedicalRest;
        public bool IsAsleep;
        public bool IsInspired;
        public bool HasIcon;
        public Vector2 IconPos;
        public float HealthLevelPercent;
        public Color PawnNameColor;
        public bool IsDrafted;
        public bool IsHumanLike;
        public string PawnLabel;
        public bool DraftedChanged;
        public Rect LabelRect;
        public Rect LabelRect2;
        public Rect LabelRect3;
        public Rect LabelRect4;
        public Rect LabelRect5;
        public Rect DraftLine;
        /// <summary>
        /// Rebuilt from scratch by every DoIconVars call.
        /// </summary>
        public List<IconDrawCall> IconsToDraw = new List<IconDrawCall>();
        /// <summary>
        /// Stays at Anything when the pawn has no timetable, and is only refreshed while the
        /// ScheduleBox setting is on.
        /// </summary>
        public TimeAssignmentDef Schedule = TimeAssignmentDefOf.Anything;
        public bool ThermalHot;
        public bool ThermalCold;
        public TemperatureInjuryStage HotSeverity;
        public TemperatureInjuryStage ColdSeverity;
        public Color HotColor;
        public Color ColdColor;
        public Rect HotRect;
        public Rect ColdRect;

		/// <summary>
		/// With RefreshRate above 500 the counter maximum is 5, otherwise 10, so slower refreshes
		/// re-read the break thresholds after fewer updates.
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
        /// Seeding Random with PawnId gives each pawn the same rate on every call while spreading
        /// pawns across 95% to 105% of the setting. Next excludes its upper bound, so a setting of
        /// 1000 yields 950 to 1049 ms.
        /// </summary>
        public void UpdateRefreshRate()
        {
            Random rnd = new Random(PawnId);
            RefreshRate = rnd.Next((int)(Main.Settings.RefreshRate * 0.95), (int)(Main.Settings.RefreshRate * 1.05));
        }

        /// <summary>
        /// The hash is the pawn's thing ID. Equals is not overridden here, so equality stays
        /// reference equality.
        /// </summary>
        public override int GetHashCode()
        {
            return PawnId;
        }

        /// <summary>
        /// True once more than RefreshRate milliseconds have passed since the last Update, or
        /// whenever the entry rect differs from the cached one, so layout changes apply at once.
        /// The tick difference uses integer division, so 1000.9 ms counts as 1000.
        /// </summary>
        public bool NeedsUpdate(Rect rect)
        {
            if ((DateTime.UtcNow.Ticks - LastUpdated) / TimeSpan.TicksPerMillisecond > RefreshRate || rect != Rect)
            {
                return true;
            }
            return false;
        }

		/// <summary>
		/// Recomputes the cached state for one entry. pawnMap is null when the pawn is on no map,
		/// and reordering halves the entry alpha. The previous alpha and whether the rect changed
		/// are captured first, so later steps can skip rebuilding colors and rects that did not
		/// change.
		/// </summary>
		public void Update(ref Rect rect, Pawn colonist, Map pawnMap, ref bool reordering, ColonistBar colonistBar)
		{
            bool colonistIsDead = colonist.Dead;
			Flag = !colonistIsDead ? Find.Selector.SelectedObjects.Contains(colonist) : Find.Selector.SelectedObjects.Contains(colonist.Corpse);

            // Kept to detect an alpha change, which forces the illness and thermal colors to be
            // rebuilt.
            float entryRectAlpha = EntryRectAlpha;
			EntryRectAlpha = colonistBar.GetEntryRectAlpha(rect);
			EntryRectAlpha = ApplyEntryInAnotherMapAlphaFactor(pawnMap, EntryRectAlpha);

			if (reordering)
            {
				EntryRectAlpha *= 0.5f;
			}

			bool isAlphaChanged = (entryRectAlpha != EntryRectAlpha);

            // Geometry that depends only on the rect is rebuilt only when the rect moved or
            // resized. Rect itself is stored here, and NeedsUpdate compares against it.
            bool isRectChanged = (Rect != rect);
            if (isRectChanged)
            {
                Rect = rect;
				SmallerRect = rect.ContractedBy(2f);
				BiggerRect = rect.ExpandedBy(3f);
				// Border thickness for the box: 3 px for entries wider than 22, else 2.
				Thickness = rect.width > 22 ? 3 : 2;

				// A negative contraction grows the rect by 2 × scale on each side.
				Rect2 = rect.ContractedBy(-2f * colonistBar.Scale);

                float num = 4f * colonistBar.Scale;
				// Label anchor at the bottom centre, raised by 4 × scale.
				LabelPos = new Vector2(rect.center.x, rect.yMax - num);
                // The label may use the gap to the next entry, less 2 px, before it is truncated.
                LabelWidth = rect.width + colonistBar.SpaceBetweenColonistsHorizontal - 2f;
			}

			// Recomputed on every call, not only when the rect changes.
			PawnTexturePosition = GetPawnTextureRect(rect.position, colonistBar);
			// The first status icon sits in the entry's bottom-left corner, inset by 1 px.
			IconPos = new Vector2(rect.x + 1f, rect.yMax - 20f * colonistBar.Scale - 1f);

			// White tinted with the entry alpha. DefaultColor2 uses 80% of that alpha.
			DefaultColor = new Color(1f, 1f, 1f, EntryRectAlpha);
            DefaultColor2 = new Color(1f, 1f, 1f, EntryRectAlpha * 0.8f);

            if (!colonistIsDead)
            {
                // Caravan and IsCaravanSelected are written only while the pawn is a caravan
                // member, so they keep their old values after it leaves one.
                IsCaravanMember = CaravanUtility.IsCaravanMember(colonist);
                if (IsCaravanMember)
                {
                    Caravan = CaravanUtility.GetCaravan(colonist);
                    IsCaravanSelected = Find.WorldSelector.IsSelected(Caravan);
                }
                DoMood(colonist, ref rect);
                if (Main.Settings.ScheduleBox)
                {
                    Schedule = (colonist.timetable != null) ? colonist.timetable.CurrentAssignment : TimeAssignmentDefOf.Anything;
                }

                float Scale = colonistBar.Scale;

                // Bleeding and illness compare against their previous size, severity and flags,
                // using the rect and alpha change flags computed above.
                DoBleeding(colonist, ref rect, ref isRectChanged, ref isAlphaChanged, ref Scale);
                DoIllness(colonist, ref rect, ref isRectChanged, ref isAlphaChanged, ref Scale);
                DoIconVars(colonist);
			}
            else
            {
                // A corpse gets a neutral mood and no caravan, illness, bleeding or activity
                // flags. DoIconVars is not called for it.
                HasMood = false;
                MoodLevel = MoodLevel.Neutral;
                MoodTexture = Main.neutralTex;
                IsCaravanMember = false;
                IsCaravanSelected = false;
                Caravan = null;
                Illness = false;
                BleedingSize = 0f;
                InAggroMentalState = false;
                InMentalState = false;
                IsIdle = false;
                IsBurning = false;
                IsFleeing = false;
            }
            // Runs for living and dead pawns alike, and needs LabelPos and LabelWidth from the
            // rect step above.
            DoLabelVars(colonist);

            // Portrait visibility comes from the PortraitMode setting and is evaluated after the
            // mood level and activity flags are fresh.
            switch (Main.Settings.PortraitMode)
            {
                case PortraitMode.ShowAll:
                    DrawPortrait = true;
                    break;
                case PortraitMode.ShowNone:
                    DrawPortrait = false;
                    break;
                case PortraitMode.ShowOnlyBreaking:
                    // Only the three break-risk levels show a portrait.
                    switch (MoodLevel)
                    {
                        case MoodLevel.Extreme:
                        case MoodLevel.Major:
                        case MoodLevel.Minor:
                            DrawPortrait = true;
                            break;
                        default:
                            DrawPortrait = false;
                            break;
                    }
                    break;
                case PortraitMode.ShowOnlyOnMap:
                    DrawPortrait = OnCurrentMap;
                    break;
                case PortraitMode.ShowOnlyOnScreen:
                    // Off-map entries never show a portrait. A pawn with no map while the world
                    // view is up counts as visible. Otherwise the pawn's cell must be inside the
                    // camera view.
                    if (!OnCurrentMap)
                    {
                        DrawPortrait = false;
                    }
                    else if (pawnMap == null && WorldRendererUtility.WorldRenderedNow)
                    {
                        DrawPortrait = true;
                    }
                    else
                    {
                        DrawPortrait = Find.CameraDriver.CurrentViewRect.Contains(colonist.Position);
                    }
                    break;
                case PortraitMode.ShowOnlyTroubled:
                    // Break-risk moods always show a portrait. Other moods fall back to the
                    // trouble checks below.
                    switch (MoodLevel)
                    {
                        case MoodLevel.Extreme:
                        case MoodLevel.Major:
                        case MoodLevel.Minor:
                            DrawPortrait = true;
                            break;
                        default:
                            // Drafted, needing tending, in a mental state, burning, idle, fleeing
                            // or attacking all count as troubled. The activity flags follow the
                            // colonist's state at each update in DoIconVars.
                            DrawPortrait = colonist.Drafted || colonistIsDead || colonist.health.HasHediffsNeedingTend(false) || InAggroMentalState || InMentalState || IsBurning || IsIdle || IsFleeing || IsAttacking;
                            break;
                    }
                    break;
                // Any other mode shows the portrait.
                default:
                    DrawPortrait = true;
                    break;
            }

            // Recorded after all the work, so the refresh interval is measured from the end of
            // this update.
            LastUpdated = DateTime.UtcNow.Ticks;
        }

        /// <summary>
        /// Builds the name label box, its health bar and the draft underline from the truncated
        /// label width. Example at UI scale 1 with a 30 px name: LabelRect is 38 × 12 centred on
        /// LabelPos.x, and LabelRect3 is 36 wide. At 50% health, LabelRect4 is 18 wide.
        /// </summary>
        private void DoLabelVars(Pawn colonist)
        {
			HealthLevelPercent = colonist.health.summaryHealth.SummaryHealthPercent;
			PawnNameColor = PawnNameColorUtility.PawnNameColorOf(colonist);
			// The name color takes the entry alpha, so it fades with the entry.
			PawnNameColor.a = EntryRectAlpha;
			bool drafted = colonist.Drafted;
			// DraftedChanged is raised on each draft toggle and is not cleared anywhere in this
			// class.
			if (drafted != IsDrafted)
			{
				IsDrafted = drafted;
				DraftedChanged = true;
			}

			PawnLabel = colonist.LabelShortCap.Truncate(LabelWidth, Main.pawnLabelsCache);

			float label = PawnLabel.GetWidthCached();
            // At a fractional UI scale such as 1.5, which is 0.5 off the nearest whole number,
            // half a pixel is added to the width.
            if (Math.Abs(Math.Round(Prefs.UIScale) - Prefs.UIScale) > float.Epsilon)
            {
                label += 0.5f;
            }
			// The width floors at 20, so a short name still gets a 28 px box.
			if (label < 20f)
			{
				label = 20f;
			}

			// Non-humanlike pawns get the box raised by 4 px.
			if (colonist.RaceProps.Humanlike)
			{
				LabelRect = new Rect(LabelPos.x - label / 2f - 4f, LabelPos.y, label + 8f, 12f);
			}
			else
			{
				LabelRect = new Rect(LabelPos.x - label / 2f - 4f, LabelPos.y - 4f, label + 8f, 12f);
			}
			// The text rect is as wide as the label, centred on the box, starts 2 px above it and
			// is 100 tall.
			Rect rect2 = new Rect(LabelRect.center.x - (label / 2f), LabelRect.y - 2f, label, 100f);
			LabelRect2 = rect2;
			// Snapping applies when UIScale is above 1 and half of it is not a whole number, so
			// 1.5 and 3 snap but 2 does not. Min edges use the floor helper and max edges the ceil
			// helper.
			float num = Prefs.UIScale / 2;
            if (Prefs.UIScale > 1f && Math.Abs(num - Mathf.Floor(num)) > float.Epsilon)
            {
                LabelRect2.xMin = Widgets.AdjustCoordToUIScalingFloor(rect2.xMin);
                LabelRect2.yMin = Widgets.AdjustCoordToUIScalingFloor(rect2.yMin);
                LabelRect2.xMax = Widgets.AdjustCoordToUIScalingCeil(rect2.xMax + 0.00001f);
                LabelRect2.yMax = Widgets.AdjustCoordToUIScalingCeil(rect2.yMax + 0.00001f);
            }
            // The health bar rects are rebuilt only below 99.9% health. At full health they keep
            // their last values.
            if (HealthLevelPercent < 0.999f)
			{
				LabelRect3 = LabelRect.ContractedBy(1f);
				LabelRect4 = LabelRect3;
				LabelRect4.width *= HealthLevelPercent;
			}
			if (IsDrafted)
			{
				// A one-pixel underline on the box's last row (y + 11 of a 12 px box), as wide as
				// the label.
				DraftLine = new Rect(LabelRect.center.x - (label / 2f), LabelRect.y + 11f, label, 1f);
			}
		}

        /// <summary>
        /// Rebuilds IconsToDraw and the activity flags from the pawn's current state. At most one
        /// of mental state, medical rest, sleep, fleeing, attacking and idle is shown, in that
        /// priority. Forming caravan, burning and inspired are added independently. Identity icons
        /// (slave, ideology role or extra faction) go last and do not count toward HasIcon.
        /// </summary>
        private void DoIconVars(Pawn colonist)
        {
            IconsToDraw.Clear();
            // Every flag is cleared first, so a state that has ended does not linger.
            IsFormingCaravan = InAggroMentalState = InMentalState = InMedicalRest = IsAsleep = IsFleeing = IsAttacking = IsIdle = IsBurning = IsInspired = false;
            if (colonist.Dead)
            {
				return;
            }

			// flag2 marks attacking: either a melee or static attack job, or a combat wait whose
			// busy stance has a valid focus target.
			bool flag2 = false;
            JobDef jobDef;
            Stance_Busy busyStance;
            if (colonist.CurJob != null)
            {
                jobDef = colonist.CurJob.def;
                if (jobDef == JobDefOf.AttackMelee || jobDef == JobDefOf.AttackStatic)
                {
                    flag2 = true;
                }
                else if(jobDef == JobDefOf.Wait_Combat)
                {
                    busyStance = colonist.stances.curStance as Stance_Busy;
                    if (busyStance != null)
                    {
                        if (busyStance.focusTarg.IsValid)
                        {
                            flag2 = true;
                        }
                    }
                }
            }
            if (CaravanFormingUtility.IsFormingCaravan(colonist))
            {
                LabelFormingCaravan = "ActivityIconFormingCaravan".Translate();
                IconsToDraw.Add(new IconDrawCall(Main.Icon_FormingCaravan, LabelFormingCaravan));
                IsFormingCaravan = true;
            }
            if (colonist.InAggroMentalState)
            {
                MentalStateLabel = colonist.MentalStateDef.LabelCap;
                IconsToDraw.Add(new IconDrawCall(Main.Icon_MentalStateAggro, MentalStateLabel));
                InAggroMentalState = true;
            }
            else if (colonist.InMentalState)
            {
                MentalStateLabel = colonist.MentalStateDef.LabelCap;
                IconsToDraw.Add(new IconDrawCall(Main.Icon_MentalStateNonAggro, MentalStateLabel));
                InMentalState = true;
            }
            else if (RestUtility.InBed(colonist) && RestUtility.CurrentBed(colonist).Medical)
            {
                LabelMedicalRest = "ActivityIconMedicalRest".Translate();
                IconsToDraw.Add(new IconDrawCall(Main.Icon_MedicalRest, LabelMedicalRest));
                InMedicalRest = true;
            }
            else if (colonist.CurJob != null && colonist.jobs.curDriver.asleep)
            {
                LabelSleeping = "ActivityIconSleeping".Translate();
                IconsToDraw.Add(new IconDrawCall(Main.Icon_Sleeping, LabelSleeping));
                IsAsleep = true;
            }
            else if (colonist.CurJob != null && colonist.CurJob.def == JobDefOf.FleeAndCower)
            {
                LabelFleeing = "ActivityIconFleeing".Translate();
                IconsToDraw.Add(new IconDrawCall(Main.Icon_Fleeing, LabelFleeing));
                IsFleeing = true;
            }
            else if (flag2)
            {
                LabelAttacking = "ActivityIconAttacking".Translate();
                IconsToDraw.Add(new IconDrawCall(Main.Icon_Attacking, LabelAttacking));
                IsAttacking = true;
            }
            else if (colonist.mindState.IsIdle && GenDate.DaysPassed >= 1)
            {
                LabelIdle = "ActivityIconIdle".Translate();
                IconsToDraw.Add(new IconDrawCall(Main.Icon_Idle, LabelIdle));
                IsIdle = true;
            }
            if (colonist.IsBurning())
            {
                LabelBurning = "ActivityIconBurning".Translate();
                IconsToDraw.Add(new IconDrawCall(Main.Icon_Burning, LabelBurning));
                IsBurning = true;
            }
            if (colonist.Inspired)
            {
                InspiredLabel = colonist.InspirationDef.LabelCap;
                IconsToDraw.Add(new IconDrawCall(Main.Icon_Inspired, InspiredLabel));
                IsInspired = true;
            }
            // The icons so far are the ones the bar drawer shows.
            HasIcon = IconsToDraw.Count > 0;
            // Slaves get only the guest icon and skip the role and faction icons.
            if (colonist.IsSlaveOfColony)
            {
                IconsToDraw.Add(new IconDrawCall(colonist.guest.GetIcon()));
                return;
            }
            bool identIco = false;
            // A role icon, tinted with the ideology's color, takes precedence over an extra
            // faction icon.
            if (colonist.Ideo != null)
            {
                Ideo ideo = colonist.Ideo;
                if (ideo != null)
                {
                    Precept_Role role = ideo.GetRole(colonist);
                    if(role != null)
                    {
                        IconsToDraw.Add(new IconDrawCall(role.Icon, null, colonist.Ideo.Color));
                        identIco = true;
                    }
                }
            }
            if (!identIco)
            {
                // An extra mini faction wins over an extra home faction. With neither, no faction
                // icon is added.
                Faction miniFaction = null;
                if (colonist.HasExtraMiniFaction())
                {
                    miniFaction = QuestUtility.GetExtraMiniFaction(colonist);
                }
                else if(colonist.HasExtraHomeFaction())
                {
                    miniFaction = QuestUtility.GetExtraHomeFaction(colonist);
                }
                if(miniFaction != null)
                {
                    IconsToDraw.Add(new IconDrawCall(miniFaction.def.FactionIcon, null, miniFaction.Color));
                }
            }
        }

        /// <summary>
        /// Scans hediffs for the worst immunizable illness and for heatstroke or hypothermia, then
        /// rebuilds colors and icon rects only where something changed. Previous values are
        /// captured first for those comparisons. With both IllnessIcon and ThermalIcon off, the
        /// scan is skipped and the flags keep their last values, but the layout step below still
        /// runs.
        /// </summary>
        private void DoIllness(Pawn colonist, ref Rect rect, ref bool rectChanged, ref bool alphaChanged, ref float scale)
        {
            bool wasIll = Illness;
            float curIllSeverity = IllnessSeverity;
            bool wasThermalHot = ThermalHot;
            bool wasThermalCold = ThermalCold;
            TemperatureInjuryStage curHotSeverity = HotSeverity;
            TemperatureInjuryStage curColdSeverity = ColdSeverity;
            
            if(Main.Settings.IllnessIcon || Main.Settings.ThermalIcon)
            {
                //Reset all
                IllnessSeverity = 0f;
                Illness = false;
                HotSeverity = TemperatureInjuryStage.None;
                ColdSeverity = TemperatureInjuryStage.None;
                ThermalHot = false;
                ThermalCold = false;
                for (int i = 0; i < colonist.health.hediffSet.hediffs.Count; i++)
                {
                    int illSev = 0;
                    Hediff hediff = colonist.health.hediffSet.hediffs[i];
                    HediffWithComps hediffWComps = hediff as HediffWithComps;
                    if (Main.Settings.IllnessIcon) {
                        // A hediff counts as illness when it is visible, is neither an injury nor
                        // a missing part, can gain natural immunity, and is not yet fully immune.
                        if (hediffWComps != null && !(hediffWComps is Hediff_Injury) && !(hediffWComps is Hediff_MissingPart) && hediffWComps.Visible && hediffWComps.def != null && hediffWComps.def.PossibleToDevelopImmunityNaturally() && !hediffWComps.FullyImmune())
                        {
		                    Illness = true;
                            if(hediffWComps != null)
                            {
                                HediffComp_Immunizable immuneComp = hediffWComps.TryGetComp<HediffComp_Immunizable>();
                                if(immuneComp != null)
                                {
                                    float illSeverity = hediffWComps.Severity;
                                    float immunity = immuneComp.Immunity;
                                    // Level 4 means severity has reached immunity and is above
                                    // 0.8. Level 3 means severity has reached immunity but is at
                                    // or below 0.8. Level 2 means severity is within 0.05 below
                                    // immunity, for example 0.50 against 0.53. Level 1 is further
                                    // behind, and without an immunizable comp the level stays 0.
                                    if (illSeverity >= immunity)
                                    {
                                        if (illSeverity > 0.8f)
                                        {
                                            illSev = 4;
                                        }
                                        else
                                        {
                                            illSev = 3;
                                        }
                                    }
                                    else if (illSeverity > (immunity - 0.05))
                                    {
                                        illSev = 2;
                                    }
                                    else
                                    {
                                        illSev = 1;
                                    }
                                }
                            }
			            }
                        // The worst level across all hediffs wins.
                        if(illSev > IllnessSeverity)
                        {
				            IllnessSeverity = illSev;
			            }
                    }

                    if(Main.Settings.ThermalIcon && hediff != null && hediff.def != null)
                    {
			            // Only stages past index 1 raise a thermal flag. The stage index is cast
			            // straight to TemperatureInjuryStage, and a later matching hediff
			            // overwrites an earlier one.
			            if(hediff.def == RimWorld.HediffDefOf.Hypothermia && hediff.CurStageIndex > 1)
                        {
			                ThermalCold = true;
                            ColdSeverity = (TemperatureInjuryStage)hediff.CurStageIndex;
			            }
			            if(hediff.def == RimWorld.HediffDefOf.Heatstroke && hediff.CurStageIndex > 1)
			            {
                            ThermalHot = true;
                            HotSeverity = (TemperatureInjuryStage)hediff.CurStageIndex;
					    }
                    }
                }

				// Colors are rebuilt only on a level change or an entry alpha change. Levels 1 to
				// 3 map to green, yellow and red at the entry alpha.
				if (Illness && (IllnessSeverity != curIllSeverity || alphaChanged))
				{
					switch (IllnessSeverity)
					{
						case 1:
							IllnessColor = new Color(0f, 1f, 0f, EntryRectAlpha);
							break;
						case 2:
							IllnessColor = new Color(1f, 1f, 0f, EntryRectAlpha);
							break;
						case 3:
							IllnessColor = new Color(1f, 0f, 0f, EntryRectAlpha);
							break;
						// Level 4 and the critical or deadly thermal stages keep full opacity, so
						// they stay visible on faded entries.
						case 4:
							IllnessColor = new Color(1f, 0f, 0f);
							break;
					}
				}

				// Minor and Serious heat take the settings color with the entry alpha. Critical
				// and Deadly reuse the Serious color without overriding its alpha.
				if (ThermalHot && (HotSeverity != curHotSeverity || alphaChanged))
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
				// Cold uses the same mapping with the cold colors.
				if (ThermalCold && (ColdSeverity != curColdSeverity || alphaChanged))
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

            float iconSize = 16f * scale;
            float halfSize = iconSize/2;

            float x = rect.x;
            float y = rect.y;

            // Icons are laid out left to right from the entry's top-left corner. The illness icon
            // is full width, and each thermal icon is half width. An icon that goes away moves
            // the ones after it back.
            if ((Illness && (rectChanged || !wasIll)) || (ThermalHot && (rectChanged || !wasThermalHot)) || (ThermalCold && (rectChanged || !wasThermalCold)) || (wasIll && !Illness) || (wasThermalHot && !ThermalHot))
            {
                if(Illness)
                {
                    IllnessRect = new Rect(x, y, iconSize, iconSize);
                    x += iconSize;
                }
                if(ThermalHot)
                {
                    HotRect = new Rect(x, y, halfSize, iconSize);
                    x += halfSize;
                }
                if(ThermalCold)
                {
                    ColdRect = new Rect(x, y, halfSize, iconSize);
                }
            }
		}

		/// <summary>
		/// Sizes the bleeding icon by the ticks until death from blood loss. Under 7500 it is 20 ×
		/// scale and flashes, under 20000 it is 20 × scale, under 60000 it is 16 × scale, and
		/// otherwise 12 × scale. A size of 0 means no icon, which happens when the setting is off
		/// or the pawn is not bleeding.
		/// </summary>
		private void DoBleeding(Pawn colonist, ref Rect rect, ref bool rectChanged, ref bool alphaChanged, ref float scale)
        {
            float prevBleedingSize = BleedingSize;
            if (Main.Settings.BleedingIcon && colonist.health.hediffSet.BleedRateTotal > 0f)
            {
                int num = HealthUtility.TicksUntilDeathDueToBloodLoss(colonist);
                BleedingFlash = false;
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

                if (rectChanged || prevBleedingSize != BleedingSize)
                {
                    // The icon is a square in the entry's top-right corner, rebuilt only when the
                    // entry rect or the size changed. At size 16 on a 48 px wide entry, it starts
                    // at x + 32.
                    BleedingRect = new Rect(rect.x + rect.width - BleedingSize, rect.y, BleedingSize, BleedingSize);
                }
            }
            else
			{
                BleedingSize = 0f;
            }
        }

        /// <summary>
        /// Fills the mood bar rect and picks the mood level, texture and color. Position is the
        /// entry contracted by 2, cut down to the mood fraction from the bottom. A 48 px tall entry
        /// at 50% mood gives 44 × 0.5 = 22 px ending at the bottom edge.
        /// </summary>
        private void DoMood(Pawn colonist, ref Rect rect)
        {
            if (colonist.needs != null && colonist.needs.mood != null)
            {
                HasMood = true;
				float curLevel = colonist.needs.mood.CurLevel;
                CurrentMoodLevelPercent = colonist.needs.mood.CurLevelPercentage;
                Position = rect.ContractedBy(2f);
                float num = Position.height * CurrentMoodLevelPercent;
                Position.yMin = Position.yMax - num;
                Position.height = num;

                // The counter starts past its maximum, so the first update reads the thresholds;
                // later reads are throttled by the counter.
                if (ThresholdUpdateCounter > ThresholdUpdateCounterMax)
                {
                    float _mentalBreakThreshold = colonist.GetStatValue(StatDefOf.MentalBreakThreshold);
                    // The derived thresholds are recomputed only when the stat value changed.
                    if (_mentalBreakThreshold != MentalBreakThreshold)
                    {
                        BreakThresholdExtreme = _mentalBreakThreshold * Main.ExtremeBreakMoodFraction;
                        BreakThresholdMajor = _mentalBreakThreshold * Main.MajorBreakMoodFraction;
                        MentalBreakThreshold = _mentalBreakThreshold;
                    }
                    ThresholdUpdateCounter = 0;
                }
                else
                {
                    ThresholdUpdateCounter++;
                }

                // Bands are checked from worst to best, so the first match wins. Above the break
                // threshold, fixed cut-offs at 0.65 and 0.9 split Neutral, Content and Happy.
                if (curLevel <= BreakThresholdExtreme)
                {
                    MoodLevel = MoodLevel.Extreme;
                    MoodTexture = Main.extremeBreakTex;
                    MoodColor = Main.Settings.Extreme;
                }
                else if (curLevel <= BreakThresholdMajor)
                {
                    MoodLevel = MoodLevel.Major;
                    MoodTexture = Main.majorBreakTex;
                    MoodColor = Main.Settings.Major;
                }
                else if (curLevel <= MentalBreakThreshold)
                {
                    MoodLevel = MoodLevel.Minor;
                    MoodTexture = Main.minorBreakTex;
                    MoodColor = Main.Settings.Minor;
                }
                else if (curLevel <= 0.65f)
                {
                    MoodLevel = MoodLevel.Neutral;
                    MoodTexture = Main.neutralTex;
                    MoodColor = Main.Settings.Neutral;
                }
                else if (curLevel <= 0.9f)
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
                // Pawns without a mood need show the neutral texture, while MoodColor and Position
                // keep their old values.
                HasMood = false;
                MoodLevel = MoodLevel.Neutral;
                MoodTexture = Main.neutralTex;
            }
        }

        /// <summary>
        /// Caps alpha at 0.4 and clears OnCurrentMap when the entry is not on the viewed map. That
        /// covers a mapless pawn while the world is hidden, and any pawn with a map that is not the
        /// current map or while the world view is up. A mapless pawn during world view keeps full
        /// alpha and counts as on the current map. Min keeps lower alphas, so 0.3 stays 0.3 and 1
        /// becomes 0.4.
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

        /// <summary>
        /// The portrait rect is the pawn texture size times the bar scale, placed 1 px in from the
        /// left. It is shifted up by the amount the texture is taller than the bar entry, so their
        /// bottoms line up less 1 px, then shrunk by 1 on each side.
        /// </summary>
        public Rect GetPawnTextureRect(Vector2 pos, ColonistBar colonistBar)
        {
            float x = pos.x;
            float y = pos.y;
            Vector2 A = ColonistBarColonistDrawer.PawnTextureSize * colonistBar.Scale;
            return new Rect(x + 1f, y - (A.y - colonistBar.Size.y) - 1f, A.x, A.y).ContractedBy(1f);
        }
    }
}
