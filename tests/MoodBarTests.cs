/*
 * Each test draws one colonist-bar entry through ModHost.Draw and checks the log of what was
 * drawn, in drawing order. The tests cover the mood fill and its bands, the break, schedule and
 * highlight boxes, selection brackets, the portrait, status, activity, illness, thermal and
 * bleeding icons, the portrait and hiding modes, the name label, fading, caching and the box
 * texture. Settings, selections, the world-view flag, the day count and the clock are all static,
 * so the constructor resets them before every test. A test that reuses a rect sees the entry's
 * cached state, and a test that takes a fresh NewRect sees it rebuilt.
 */
using ColoredMoodBar11;
using ColoredMoodBar13;
using MoodBarPatch;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse;
using Verse.AI;
using Xunit;
using static Tests.ModHost;

namespace Tests
{
    public class MoodBarTests
    {
        public MoodBarTests()
        {
            // Touching ModHost runs its static constructor, which starts the mod on first use;
            // after that, Start does nothing.
            Start();
            DefaultSettings();
            // Earlier tests change these globals, so each one is reset here to keep the outcome
            // independent of test order.
            WorldRendererUtility.WorldRenderedNow = false;
            Find.Selector.SelectedObjects.Clear();
            Find.WorldSelector.SelectedObjects.Clear();
            GenDate.DaysPassed = 0;
            // A quarter of the way into the pulse's dark half: a pulsing colour has alpha 0.6.
            Time.realtimeSinceStartup = 0.75f;
        }

        /// <summary>
        /// Portrait textures are the only ones whose names begin with Portrait.
        /// </summary>
        private static bool IsPortrait(Drawn d) => d.Texture?.StartsWith("Portrait") == true;
        /// <summary>
        /// The place where a 48 px entry's portrait is expected: 2 px in from the left and 27 px
        /// above the top, 44 wide and 73 tall. For an entry at y 40, it spans y 13 to 86.
        /// </summary>
        private static Rect PortraitRect(Rect rect) => new Rect(rect.x + 2f, rect.y - 27f, 44f, 73f);
        /// <summary>
        /// Keeps drawing order, so a list comparison also checks which icon comes first.
        /// </summary>
        private static List<string> Icons(List<Drawn> drawn) => drawn.Where(d => d.Texture?.StartsWith("Icon_") == true).Select(d => d.Texture).ToList();
        /// <summary>
        /// Gives null when nothing has the texture, which is how tests assert that something is
        /// absent; it throws if two entries share the texture.
        /// </summary>
        private static Drawn ByTexture(List<Drawn> drawn, string texture) => drawn.SingleOrDefault(d => d.Texture == texture);

        [Fact]
        public void MoodFillRisesFromTheBottomInItsBandsTexture()
        {
            var rect = NewRect();
            var drawn = Draw(NewPawn(0.25f), rect);
            // The background always comes first and covers the whole entry rect, and the mood fill
            // comes second.
            Assert.Equal(("ColonistBarBG", rect), (drawn[0].Texture, drawn[0].Rect));
            Assert.Equal(Main.minorBreakTex.name, drawn[1].Texture);
            // The fill lies inside the entry contracted by 2 px (y 42 to 86, 44 high). At mood
            // 0.25 it is 0.25 × 44 = 11 px tall, anchored at the bottom, so its top is 86 − 11 =
            // 75.
            Assert.Equal(new Rect(rect.x + 2f, 75f, 44f, 11f), drawn[1].Rect);
        }

        [Fact]
        public void MoodBandsFollowTheBreakThresholdAndFixedBounds()
        {
            // The break bounds checked here are 0.05, 0.2 and 0.35. These equal 0.35 times the
            // MentalBreaker fractions 1/7 and 4/7, and times 1. The bounds 0.65 and 0.9 stay
            // fixed. Each pair sits just either side of a bound.
            var cases = new (float mood, Texture2D tex)[]
            {
                (0.04f, Main.extremeBreakTex), (0.06f, Main.majorBreakTex), (0.19f, Main.majorBreakTex), (0.21f, Main.minorBreakTex),
                (0.35f, Main.minorBreakTex), (0.36f, Main.neutralTex), (0.65f, Main.neutralTex), (0.66f, Main.contentTex),
                (0.9f, Main.contentTex), (0.91f, Main.happyTex),
            };
            // The mood goes into the compared tuple so that a failure message names the case that
            // failed.
            foreach (var (mood, tex) in cases)
                Assert.Equal((mood, tex.name), (mood, Draw(NewPawn(mood))[1].Texture));

            // A colonist's own threshold of 0.7 moves every break band.
            foreach (var (mood, tex) in new[] { (0.09f, Main.extremeBreakTex), (0.3f, Main.majorBreakTex), (0.6f, Main.minorBreakTex) })
            {
                var pawn = NewPawn(mood);
                // With a threshold of 0.7, the bounds become 0.1, 0.4 and 0.7. So 0.09, 0.3 and
                // 0.6 fall in the extreme, major and minor bands.
                pawn.stats[StatDefOf.MentalBreakThreshold] = 0.7f;
                Assert.Equal((mood, tex.name), (mood, Draw(pawn)[1].Texture));
            }
            var animal = NewPawn(0.5f);
            // A pawn without a mood need must draw no solid-colour texture; SolidColorMaterials
            // names those textures Solid followed by the colour.
            animal.needs.mood = null;
            Assert.DoesNotContain(Draw(animal), d => d.Texture?.StartsWith("Solid") == true);
        }

        [Fact]
        public void BreakBoxIsDrawnInTheMoodColourUnderOrOverTheIcons()
        {
            // Finds the break box (the Texture2D entry on the rect contracted by 2 px, in the
            // Major colour) and the portrait. It gives the box's index, or −1, and passes out the
            // portrait's index.
            int BoxAt(Pawn pawn, out int portrait)
            {
                var rect = NewRect();
                var drawn = Draw(pawn, rect);
                portrait = drawn.FindIndex(d => d.Rect == PortraitRect(rect));
                return drawn.FindIndex(d => d.Texture == "Texture2D" && d.Rect == rect.ContractedBy(2f) && d.Color.Equals(Main.Settings.Major));
            }
            var major = NewPawn(0.1f);
            // Mood 0.1 is in the major band, and by default the box comes before the portrait, so
            // the portrait is drawn over it.
            Assert.InRange(BoxAt(major, out var portrait), 0, portrait - 1);
            Main.Settings.BreakBoxOnTop = true;
            Assert.True(BoxAt(major, out portrait) > portrait);
            Main.Settings.BreakBox = false;
            Assert.Equal(-1, BoxAt(major, out _));

            Main.Settings.BreakBox = true;
            var neutral = NewPawn(0.5f);
            // A neutral mood draws no box until NeutralBreakBox is on, and then the box takes the
            // Neutral colour.
            Assert.DoesNotContain(Draw(neutral), d => d.Texture == "Texture2D");
            Main.Settings.NeutralBreakBox = true;
            Assert.Contains(Draw(neutral), d => d.Texture == "Texture2D" && d.Color.Equals(Main.Settings.Neutral));
        }

        [Fact]
        public void ScheduleBoxShowsTheCurrentAssignmentOutsideCaravans()
        {
            Main.Settings.ScheduleBox = true;
            var pawn = NewPawn(0.5f);
            pawn.timetable.CurrentAssignment = TimeAssignmentDefOf.Work;
            var rect = NewRect();
            // The schedule box is drawn 3 px outside the entry, in the colour of the current
            // assignment.
            Assert.Contains(Draw(pawn, rect), d => d.Rect == rect.ExpandedBy(3f) && d.Color.Equals(TimeAssignmentDefOf.Work.color));

            pawn.timetable.CurrentAssignment = TimeAssignmentDefOf.Anything;
            rect = NewRect();
            // A fresh rect makes the cached entry rebuild, so the new assignment is seen; the
            // Anything assignment draws no box.
            Assert.DoesNotContain(Draw(pawn, rect), d => d.Rect == rect.ExpandedBy(3f));

            pawn.timetable.CurrentAssignment = TimeAssignmentDefOf.Sleep;
            pawn.caravan = new Caravan();
            rect = NewRect();
            // Even with a coloured assignment such as Sleep, a pawn in a caravan gets no schedule
            // box.
            Assert.DoesNotContain(Draw(pawn, rect), d => d.Rect == rect.ExpandedBy(3f));
        }

        [Fact]
        public void HighlightBoxAndSelectionBracketsOnMapAndWorld()
        {
            var pawn = NewPawn(0.5f);
            var rect = NewRect();
            // Highlighting draws a Texture2D over the entry's exact rect.
            Assert.Contains(Draw(pawn, rect, highlight: true), d => d.Rect == rect && d.Texture == "Texture2D");
            Assert.DoesNotContain(Draw(pawn), d => d.Kind == "Rotated");

            Find.Selector.SelectedObjects.Add(pawn);
            rect = NewRect();
            var brackets = Draw(pawn, rect).Where(d => d.Kind == "Rotated").ToList();
            // The four corner brackets are told apart by their rotation. The first is drawn 2 px
            // up and left of the entry's corner.
            Assert.Equal(new[] { "90", "180", "270", "360" }, brackets.Select(d => d.Value));
            Assert.Equal((rect.x - 2f, rect.y - 2f), (brackets[0].Rect.x, brackets[0].Rect.y));

            // A dead colonist is selected through its corpse.
            pawn.Dead = true;
            pawn.Corpse = new Corpse();
            // Once the pawn is dead, selecting the pawn itself no longer counts.
            Assert.DoesNotContain(Draw(pawn), d => d.Kind == "Rotated");
            Find.Selector.SelectedObjects.Add(pawn.Corpse);
            Assert.Equal(4, Draw(pawn).Count(d => d.Kind == "Rotated"));

            // On the world view only a selected caravan gets brackets.
            WorldRendererUtility.WorldRenderedNow = true;
            var member = NewPawn(0.5f);
            member.caravan = new Caravan();
            member.Map = null;
            Find.Selector.SelectedObjects.Add(member);
            // On the world view, selecting the member on the map selector brings no brackets;
            // selecting its caravan on the world selector does.
            Assert.DoesNotContain(Draw(member), d => d.Kind == "Rotated");
            Find.WorldSelector.SelectedObjects.Add(member.caravan);
            Assert.Equal(4, Draw(member).Count(d => d.Kind == "Rotated"));
        }

        [Fact]
        public void PortraitDeadOverlayAndRedrawOnDraftChange()
        {
            var pawn = NewPawn(0.5f);
            var rect = NewRect();
            var portrait = Draw(pawn, rect).Single(d => IsPortrait(d));
            Assert.Equal(PortraitRect(rect), portrait.Rect);

            pawn.Drafted = true;
            // Without ForcePortrait, a change in draft state keeps the same portrait texture.
            Assert.Equal(portrait.Texture, Draw(pawn).Single(d => IsPortrait(d)).Texture);
            Main.Settings.ForcePortrait = true;
            pawn.Drafted = false;
            var redrawn = Draw(pawn).Single(d => IsPortrait(d)).Texture;
            // With ForcePortrait, the draft change gives a new texture. Drawing again with no
            // change keeps that new one, so the portrait is not redrawn every frame.
            Assert.NotEqual(portrait.Texture, redrawn);
            Assert.Equal(redrawn, Draw(pawn).Single(d => IsPortrait(d)).Texture);

            pawn.Dead = true;
            rect = NewRect();
            var drawn = Draw(pawn, rect);
            Assert.Equal(rect, ByTexture(drawn, "DeadColonist").Rect);
            // The dead overlay covers the whole entry and comes after the portrait, so it lies on
            // top of it.
            Assert.True(drawn.IndexOf(ByTexture(drawn, "DeadColonist")) > drawn.FindIndex(d => IsPortrait(d)));
        }

        [Fact]
        public void StatusIconsWithTooltipsFromTheBottomLeftWhileTheyFit()
        {
            var pawn = NewPawn(0.5f);
            pawn.InMentalState = true;
            pawn.MentalStateDef = new MentalStateDef { label = "wandering" };
            pawn.bed = new Building_Bed { Medical = true };
            pawn.burning = true;
            pawn.Inspired = true;
            pawn.InspirationDef = new InspirationDef { label = "inspired" };
            var rect = NewRect();
            var drawn = Draw(pawn, rect);
            // Four states apply, but only two 20 px icons fit: starting at x + 1 they end at 41,
            // and a third would end at 61, past the 48 px width.
            Assert.Equal(new[] { "Icon_MentalStateNonAggro", "Icon_Burning" }, Icons(drawn));
            var first = ByTexture(drawn, "Icon_MentalStateNonAggro");
            // The first icon is placed at the bottom-left corner, 1 px inside.
            Assert.Equal(new Rect(rect.x + 1f, rect.yMax - 21f, 20f, 20f), first.Rect);
            Assert.Equal(0.8f, first.Color.a);
            // The mental state's tooltip is its LabelCap. The burning tooltip shows its key, since
            // Translate returns the key unchanged.
            Assert.Contains(drawn, d => d.Kind == "Tooltip" && d.Rect == first.Rect && d.Text == "Wandering");
            Assert.Contains(drawn, d => d.Kind == "Tooltip" && d.Rect.x == rect.x + 21f && d.Text == "ActivityIconBurning");

            pawn.InMentalState = pawn.burning = false;
            // With the first two states cleared, the medical rest and inspired icons take their
            // places, in that order.
            Assert.Equal(new[] { "Icon_MedicalRest", "Icon_Inspired" }, Icons(Draw(pawn)));
        }

        [Fact]
        public void OneActivityIconByPriorityFollowingTheColonistsState()
        {
            var pawn = NewPawn(0.5f);
            pawn.formingCaravan = true;
            pawn.InMentalState = pawn.InAggroMentalState = true;
            pawn.MentalStateDef = new MentalStateDef { label = "berserk" };
            pawn.bed = new Building_Bed { Medical = true };
            pawn.CurJob = new Job(JobDefOf.FleeAndCower);
            pawn.jobs.curDriver.asleep = true;
            pawn.mindState.IsIdle = true;
            // Every state is set, and each step below clears the highest one left to show the
            // next. Forming a caravan shows beside the aggressive mental state; every later step
            // leaves a single icon.
            Assert.Equal(new[] { "Icon_FormingCaravan", "Icon_MentalStateAggro" }, Icons(Draw(pawn)));
            pawn.formingCaravan = pawn.InAggroMentalState = false;
            Assert.Equal(new[] { "Icon_MentalStateNonAggro" }, Icons(Draw(pawn)));
            pawn.InMentalState = false;
            Assert.Equal(new[] { "Icon_MedicalRest" }, Icons(Draw(pawn)));
            pawn.bed = null;
            Assert.Equal(new[] { "Icon_Sleeping" }, Icons(Draw(pawn)));
            pawn.jobs.curDriver.asleep = false;
            Assert.Equal(new[] { "Icon_Fleeing" }, Icons(Draw(pawn)));
            pawn.CurJob = new Job(JobDefOf.Wait_Combat);
            // The attacking icon needs a combat-wait job plus a busy stance whose target holds a
            // thing.
            pawn.stances.curStance = new Stance_Busy { focusTarg = new LocalTargetInfo { Thing = new Thing() } };
            Assert.Equal(new[] { "Icon_Attacking" }, Icons(Draw(pawn)));
            pawn.CurJob = null;
            // An idle pawn with no job shows nothing on day 0. It shows the idle icon only once
            // GenDate.DaysPassed is 1.
            Assert.Empty(Icons(Draw(pawn)));
            GenDate.DaysPassed = 1;
            Assert.Equal(new[] { "Icon_Idle" }, Icons(Draw(pawn)));
        }

        [Fact]
        public void IllnessIconColouredBySeverityAgainstImmunity()
        {
            // Adds one immunizable illness and returns the colour of the 16 px biohazard icon
            // drawn at the entry's top-left corner.
            Color Illness(float severity, float immunity)
            {
                var pawn = NewPawn(0.5f);
                pawn.health.hediffSet.hediffs.Add(new HediffWithComps
                {
                    def = new HediffDef { makesImmunity = true }, Severity = severity, comps = { new HediffComp_Immunizable { Immunity = immunity } }
                });
                var rect = NewRect();
                var icon = ByTexture(Draw(pawn, rect), "Things/biohazard");
                Assert.Equal(new Rect(rect.x, rect.y, 16f, 16f), icon.Rect);
                return icon.Color;
            }
            // Against immunity 0.6: severity 0.3 is green, 0.57 is yellow, 0.6 is red, and 0.85 is
            // red pulsing at alpha 0.6 (from the clock the constructor sets). ColorNear absorbs
            // float error.
            Assert.Equal(new Color(0f, 1f, 0f), Illness(0.3f, 0.6f));
            Assert.Equal(new Color(1f, 1f, 0f), Illness(0.57f, 0.6f));
            Assert.Equal(new Color(1f, 0f, 0f), Illness(0.6f, 0.6f));
            Assert.Equal(new Color(1f, 0f, 0f, 0.6f), Illness(0.85f, 0.6f), new ColorNear());

            var immune = NewPawn(0.5f);
            immune.health.hediffSet.hediffs.Add(new HediffWithComps { def = new HediffDef { makesImmunity = true }, comps = { new HediffComp_Immunizable { Immunity = 1f } } });
            immune.health.hediffSet.hediffs.Add(new Hediff_Injury { def = new HediffDef { makesImmunity = true } });
            // Neither a fully immune illness nor an injury draws the icon, even when the injury's
            // def makes immunity.
            Assert.Null(ByTexture(Draw(immune), "Things/biohazard"));
        }

        [Fact]
        public void ThermalIconsFromSettingsColoursPulsingAtSeriousAndCritical()
        {
            List<Drawn> Thermal(int cold, int hot)
            {
                var pawn = NewPawn(0.5f);
                pawn.health.hediffSet.hediffs.Add(new Hediff { def = HediffDefOf.Hypothermia, CurStageIndex = cold });
                pawn.health.hediffSet.hediffs.Add(new Hediff { def = HediffDefOf.Heatstroke, CurStageIndex = hot });
                return Draw(pawn).Where(d => d.Texture == "Things/thermometer").ToList();
            }
            // Stage index 1 on both conditions draws no thermometer.
            Assert.Empty(Thermal(1, 1));
            var minor = Thermal((int)TemperatureInjuryStage.Minor, (int)TemperatureInjuryStage.Minor);
            // The hot icon comes first. Each icon is 8 × 16, and the cold one sits 8 px to its
            // right.
            Assert.Equal(new[] { Main.Settings.MinorHot, Main.Settings.MinorCold }, minor.Select(d => d.Color));
            Assert.Equal(minor[0].Rect.x + 8f, minor[1].Rect.x);
            Assert.Equal(new Rect(minor[0].Rect.x, minor[0].Rect.y, 8f, 16f), minor[0].Rect);
            var serious = Thermal((int)TemperatureInjuryStage.Serious, (int)TemperatureInjuryStage.Critical);
            var pulse = new Func<Color, Color>(c => new Color(c.r, c.g, c.b, 0.6f));
            // A serious cold stage and a critical hot stage pulse, keeping the Serious colours'
            // RGB at alpha 0.6.
            Assert.Equal(new[] { pulse(Main.Settings.SeriousHot), pulse(Main.Settings.SeriousCold) }, serious.Select(d => d.Color), new ColorNear());
            // A deadly heatstroke with cold at stage 0 draws a single hot icon, in the SeriousHot
            // colour and not pulsing.
            Assert.Equal(Main.Settings.SeriousHot, Thermal(0, (int)TemperatureInjuryStage.Deadly).Single().Color);
        }

        [Fact]
        public void BleedingIconSizedByTimeToDeathAndPulsingWhenClose()
        {
            Drawn Bleeding(int ticks)
            {
                var pawn = NewPawn(0.5f);
                // BleedRateTotal is set to 60000 / ticks, so 5000 gives 12, 10000 gives 6, 30000
                // gives 2 and 100000 gives 0.6.
                pawn.health.hediffSet.BleedRateTotal = 60000f / ticks;
                var rect = NewRect();
                var icon = ByTexture(Draw(pawn, rect), "UI/Icons/Medical/Bleeding");
                if (icon != null)
                    Assert.Equal(new Rect(rect.xMax - icon.Rect.width, rect.y, icon.Rect.width, icon.Rect.width), icon.Rect);
                return icon;
            }
            var close = Bleeding(5000);
            // The icon is 20 px at both 5000 and 10000. Only the 5000 case pulses: alpha 0.6
            // against 1.
            Assert.Equal(20f, close.Rect.width);
            Assert.Equal(0.6f, close.Color.a, 3);
            var sooner = Bleeding(10000);
            Assert.Equal((20f, 1f), (sooner.Rect.width, sooner.Color.a));
            Assert.Equal(16f, Bleeding(30000).Rect.width);
            Assert.Equal(12f, Bleeding(100000).Rect.width);
            Main.Settings.BleedingIcon = false;
            Assert.Null(Bleeding(5000));
        }

        [Fact]
        public void PortraitModesDecideWhoGetsAPortrait()
        {
            bool Portrait(Pawn pawn) => Draw(pawn).Any(d => IsPortrait(d));
            // With ShowNameAndBox, a hidden portrait really draws no portrait, so each check sees
            // only the mode's choice.
            Main.Settings.HidingMode = HidingMode.ShowNameAndBox;
            var pawn = NewPawn(0.5f);
            Main.Settings.PortraitMode = PortraitMode.ShowNone;
            Assert.False(Portrait(pawn));

            Main.Settings.PortraitMode = PortraitMode.ShowOnlyOnMap;
            Assert.True(Portrait(pawn));
            pawn.Map = new Map();
            // A pawn on a map other than Find.CurrentMap is not shown under ShowOnlyOnMap.
            Assert.False(Portrait(pawn));
            pawn.Map = Find.CurrentMap;

            Main.Settings.PortraitMode = PortraitMode.ShowOnlyOnScreen;
            Assert.True(Portrait(pawn));
            pawn.Position = new IntVec3(500, 0, 500);
            // The stub camera sees cells 0 to 99 on both axes. The default position (0, 0, 0) is
            // inside that view, and (500, 0, 500) is outside it.
            Assert.False(Portrait(pawn));

            Main.Settings.PortraitMode = PortraitMode.ShowOnlyBreaking;
            Assert.False(Portrait(pawn));
            // Mood 0.5 is out of the break bands, and 0.3 is inside the minor band.
            Assert.True(Portrait(NewPawn(0.3f)));

            Main.Settings.PortraitMode = PortraitMode.ShowOnlyTroubled;
            Assert.False(Portrait(pawn));
            pawn.Drafted = true;
            Assert.True(Portrait(pawn));
            pawn.Drafted = false;
            pawn.CurJob = new Job(JobDefOf.FleeAndCower);
            // Both drafting and a flee job count as trouble, and clearing them hides the portrait
            // again.
            Assert.True(Portrait(pawn));
            pawn.CurJob = null;
            Assert.False(Portrait(pawn));
        }

        [Fact]
        public void HidingModesDecideWhatAHiddenPortraitStillShows()
        {
            Main.Settings.PortraitMode = PortraitMode.ShowNone;
            var pawn = NewPawn(0.5f);
            // Textured entries are reduced to the first word of their texture name, so Portrait
            // textures and Solid colours compare by kind; untextured entries use their Kind.
            string Kinds() => string.Join(",", Draw(pawn).Select(d => d.Texture?.Split(' ')[0] ?? d.Kind));
            Main.Settings.HidingMode = HidingMode.HideAll;
            // None of the hiding modes draws a mood fill; only the listed entries appear.
            Assert.Equal("", Kinds());
            Main.Settings.HidingMode = HidingMode.ShowOnlyName;
            Assert.Equal("PawnLabel", Kinds());
            Main.Settings.HidingMode = HidingMode.ShowNameAndBox;
            Assert.Equal("ColonistBarBG,PawnLabel", Kinds());
            Main.Settings.HidingMode = HidingMode.ShowNameBoxPortrait;
            Assert.Equal("ColonistBarBG,Portrait,PawnLabel", Kinds());
        }

        [Fact]
        public void NameLabelFromTheGameOrTheAlternativeLabel()
        {
            var pawn = NewPawn(0.5f);
            pawn.LabelShortCap = "Zed";
            var rect = NewRect();
            var label = Draw(pawn, rect).Single(d => d.Kind == "PawnLabel");
            // Zed is 3 × 7 = 21 px wide, so it is centred at center.x − 10.5. It sits 4 px above
            // the entry's bottom.
            Assert.Equal(("Zed", rect.center.x - 10.5f, rect.yMax - 4f), (label.Text, label.Rect.x, label.Rect.y));
            // DrawPawnLabel sets the Tiny font, so this checks that drawing leaves the font back
            // at Small.
            Assert.Equal(GameFont.Small, Text.Font);

            Main.Settings.AltLabel = true;
            pawn.nameColor = new Color(0.2f, 0.8f, 1f);
            rect = NewRect();
            var drawn = Draw(pawn, rect);
            // The grey background is 29 px wide (the 21 px text plus 8) and is centred the same
            // way.
            var labelRect = new Rect(rect.center.x - 14.5f, rect.yMax - 4f, 29f, 12f);
            Assert.Equal(labelRect, ByTexture(drawn, TexUI.GrayTextBG.name).Rect);
            Assert.Equal(("Zed", pawn.nameColor), (drawn.Single(d => d.Kind == "Label").Text, drawn.Single(d => d.Kind == "Label").Color));
            // At full health and undrafted, the alternative label draws neither the health overlay
            // nor the white line.
            Assert.Null(ByTexture(drawn, GenMapUI2.OverlayHealthTex.name));
            Assert.Null(ByTexture(drawn, BaseContent.WhiteTex.name));

            pawn.health.summaryHealth.SummaryHealthPercent = 0.5f;
            pawn.Drafted = true;
            drawn = Draw(pawn, rect = NewRect());
            // At half health, the overlay is 13.5 px, half of 27, which is 2 px less than the 29
            // px background.
            Assert.Equal(13.5f, ByTexture(drawn, GenMapUI2.OverlayHealthTex.name).Rect.width);
            // The white line is 1 px high, as wide as the 21 px text and centred under it, 7 px
            // below the entry's bottom.
            Assert.Equal(new Rect(rect.center.x - 10.5f, rect.yMax + 7f, 21f, 1f), ByTexture(drawn, BaseContent.WhiteTex.name).Rect);
        }

        [Fact]
        public void EntriesOffTheCurrentMapFadeAndReorderingHalves()
        {
            // Reads the alpha of the background, which is drawn first.
            float Alpha(Pawn pawn, bool reordering = false) => Draw(pawn, reordering: reordering)[0].Color.a;
            var pawn = NewPawn(0.5f);
            Assert.Equal(1f, Alpha(pawn));
            Assert.Equal(0.5f, Alpha(pawn, reordering: true));
            pawn.Map = new Map();
            // Off the current map, alpha is 0.4, and reordering halves it to 0.2.
            Assert.Equal(0.4f, Alpha(pawn));
            Assert.Equal(0.2f, Alpha(pawn, reordering: true));
            var member = NewPawn(0.5f);
            member.Map = null;
            Assert.Equal(0.4f, Alpha(member));
            WorldRendererUtility.WorldRenderedNow = true;
            // On the world view, a caravan member with no map shows at full alpha, while a pawn on
            // the current map fades to 0.4.
            Assert.Equal(1f, Alpha(member));
            Assert.Equal(0.4f, Alpha(NewPawn(0.5f)));
        }

        [Fact]
        public void CacheIsRebuiltWhenTheRectMovesAndSelectionEveryFrame()
        {
            // A refresh interval far longer than the test stops any timed refresh from happening,
            // so only a rect change rebuilds the entry.
            Main.Settings.RefreshRate = 100000;
            var pawn = NewPawn(0.25f);
            var rect = NewRect();
            Assert.Equal(Main.minorBreakTex.name, Draw(pawn, rect)[1].Texture);
            pawn.needs.mood.CurLevel = 0.95f;
            Find.Selector.SelectedObjects.Add(pawn);
            var same = Draw(pawn, rect);
            // With the same rect, the cached fill still shows the old minor band although mood is
            // now 0.95. The brackets show at once, because selection is read every frame.
            Assert.Equal(Main.minorBreakTex.name, same[1].Texture);
            Assert.Equal(4, same.Count(d => d.Kind == "Rotated"));
            Assert.Equal(Main.happyTex.name, Draw(pawn)[1].Texture);

            // Each colonist's interval is within 5% of the setting, the same for the same pawn id.
            Main.Settings.RefreshRate = 1000;
            // RefreshRate is a private per-cache field, read by reflection from a new MoodCache
            // for each pawn id.
            var interval = typeof(MoodCache).GetField("RefreshRate", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            var rates = Enumerable.Range(1, 20).Select(id => (int)interval.GetValue(new MoodCache(new Pawn { thingIDNumber = id }))).ToList();
            // With the setting at 1000, every interval falls between 950 and 1049. The same id
            // gives the same value, and ids 1 to 20 do not all give one value.
            Assert.All(rates, r => Assert.InRange(r, 950, 1049));
            Assert.Equal(rates[4], (int)interval.GetValue(new MoodCache(new Pawn { thingIDNumber = 5 })));
            Assert.True(rates.Distinct().Count() > 1);
        }

        [Fact]
        public void RecachingTheBarClearsTheLabelCache()
        {
            Main.pawnLabelsCache["A very long name"] = "A very...";
            DrawLog.Entries.Clear();
            // Recaching the bar empties the shared label cache and draws nothing.
            new ColonistBarColonistDrawer().Notify_RecachedEntries();
            Assert.Empty(Main.pawnLabelsCache);
            Assert.Empty(DrawLog.Entries);
        }

        [Fact]
        public void BoxTextureHasAWhiteBorderAndIsRebuiltOnlyOnChange()
        {
            var cache = new TextureCache();
            var rect = new Rect(0f, 0f, 6f, 5f);
            var thickness = 2f;
            var box = cache.CreateBox(ref rect, ref thickness);
            string Rows(Texture2D tex) => string.Join("/", Enumerable.Range(0, tex.height).Select(y =>
                string.Concat(Enumerable.Range(0, tex.width).Select(x => tex.GetPixels()[y * tex.width + x].a == 1f ? '#' : '.'))));
            // A 6 × 5 box with a 2 px border is opaque everywhere except the middle row's two
            // inner pixels, and its border is white.
            Assert.Equal("######/######/##..##/######/######", Rows(box));
            Assert.Equal(Color.white, box.GetPixels()[0]);

            var subPixel = new Rect(3f, 3f, 6.7f, 5.2f);
            // A rect at another place with fractional size 6.7 × 5.2 returns the very same
            // texture, so neither position nor the fraction of a pixel causes a rebuild.
            Assert.Same(box, cache.CreateBox(ref subPixel, ref thickness));
            thickness = 1f;
            // A thinner border rebuilds the texture, leaving a 4 × 3 clear interior.
            Assert.Equal("######/#....#/#....#/#....#/######", Rows(cache.CreateBox(ref rect, ref thickness)));
            var bigger = new Rect(0f, 0f, 4f, 3f);
            Assert.Same(box, cache.CreateBox(ref bigger, ref thickness));
            // A new size gives back the same object with its pixels rewritten, so one texture is
            // reused and resized in place.
            Assert.Equal("####/#..#/####", Rows(box));
        }
    }

    /// <summary>Colours equal to three decimals.</summary>
    public class ColorNear : IEqualityComparer<Color>
    {
        public bool Equals(Color a, Color b) => a.ToString() == b.ToString();
        /// <summary>
        /// Hashes the same string that Equals compares, so colours that compare equal here also
        /// hash equal.
        /// </summary>
        public int GetHashCode(Color c) => c.ToString().GetHashCode();
    }
}
