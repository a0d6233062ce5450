/*
 * Replaces the game's colonist bar drawing with a cached, layered version. MoodPatch2 skips the
 * game's recache handler and only clears the shared label cache. MoodPatch.Prefix gets or creates
 * the pawn's MoodCache and does a full refresh only when NeedsUpdate says the rectangle needs one;
 * otherwise it just re-checks selection. It then paints the layers in a fixed order: background,
 * schedule box, mood fill, break box, highlight, selection brackets, portrait, state icons,
 * markers and label. Both prefixes return false, so the original methods never run. GUI.color is
 * shared between the steps and is reset to white at the end.
 */
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse;
using Verse.AI;
using Verse.Sound;
using ColoredMoodBar13;
using MoodBarPatch;

namespace ColoredMoodBar11
{
    [HarmonyLib.HarmonyPatch(typeof(ColonistBarColonistDrawer), "Notify_RecachedEntries")]
    public class MoodPatch2
    {
        /// <summary>
        /// Returning false makes Harmony skip the original Notify_RecachedEntries. The only effect
        /// of a recache is therefore that DrawPawnLabel starts again with an empty label cache.
        /// </summary>
        public static bool Prefix(ColonistBarColonistDrawer __instance)
        {
            Main.pawnLabelsCache.Clear();
            return false;
        }
    }
    
    [HarmonyLib.HarmonyPatch(typeof(ColonistBarColonistDrawer),"DrawColonist")] 
    public class MoodPatch // compacted ColonistBarColonistDrawer.DrawColonist()
    {
        /// <summary>
        /// Runs in place of DrawColonist for every pawn on the bar. The parameters are passed by
        /// ref so that cache.Update can work with the same values the game supplied.
        /// </summary>
        public static bool Prefix(ColonistBarColonistDrawer __instance, ref Rect rect, ref Pawn colonist, ref Map pawnMap, ref bool highlight, ref bool reordering)
        {
            var colonistBar = Find.ColonistBar;
            bool makeSmallerBox = false;
            bool makeSmallerBoxRedux = false;
            bool dead = colonist.Dead;
            MoodCache cache;
            if (Main.MoodCache.ContainsKey(colonist.thingIDNumber))
            {
                cache = Main.MoodCache[colonist.thingIDNumber];
            }
            else
            {
                cache = new MoodCache(colonist);
                Main.MoodCache.Add(cache.PawnId, cache);
            }

            // A full refresh happens only when NeedsUpdate reports it for this rect. Otherwise
            // only the selection flag is recomputed each frame, so brackets still follow clicks at
            // once. For a dead pawn the selection that counts is its corpse's.
            if (cache.NeedsUpdate(rect))
            {
                cache.Update(ref rect, colonist, pawnMap, ref reordering, colonistBar);
            }
            else
            {
                cache.Flag = dead ? Find.Selector.SelectedObjects.Contains(colonist.Corpse) : Find.Selector.SelectedObjects.Contains(colonist);
            }

            var drawPortrait = cache.DrawPortrait;
            var hidingMode = Main.Settings.HidingMode;
            var defaultcolor = cache.DefaultColor;

            // Hiding modes numbered 2 or higher keep the background even when the portrait is
            // hidden.
            if (drawPortrait || (int) hidingMode >= 2)
            {
                GUI.color = defaultcolor;
                GUI.DrawTexture(rect, ColonistBar.BGTex);
            }

            if (drawPortrait)
            {
                // No schedule box is drawn for caravan members or when the current assignment is
                // Anything.
                if (Main.Settings.ScheduleBox && !cache.IsCaravanMember)
                {
                    var assign = cache.Schedule;
                    if (assign != TimeAssignmentDefOf.Anything)
                    {
                        GUI.color = assign.color;
                        // Box textures are cached per rectangle. The first draw at a new size
                        // creates the TextureCache, and CreateBox then supplies the outline for
                        // that rect and thickness.
                        if (!Main.TextureCache.ContainsKey(cache.BiggerRect))
                        {
                            Main.TextureCache.Add(cache.BiggerRect, new TextureCache());
                        }
                        var boxTex = Main.TextureCache[cache.BiggerRect].CreateBox(ref cache.BiggerRect, ref cache.Thickness);
                        GUI.DrawTexture(cache.BiggerRect, boxTex);

                        GUI.color = defaultcolor;
                    }
                }

                if (cache.HasMood)
                {
                    GUI.DrawTexture(cache.Position, cache.MoodTexture);
                    if (Main.Settings.BreakBox)
                    {
                        var moodLevel = cache.MoodLevel;
                        // Minor and every mood level ordered before it always get a break box.
                        // Neutral gets one only if NeutralBreakBox is set. BreakBoxOnTop decides
                        // which flag is set: draw now, under the portrait, or later, above the
                        // markers.
                        if (moodLevel <= MoodLevel.Minor)
                        {
                            if (Main.Settings.BreakBoxOnTop)
                            {
                                makeSmallerBoxRedux = true;
                            }
                            else
                            {
                                makeSmallerBox = true;
                            }
                        }
                        else if (moodLevel == MoodLevel.Neutral)
                        {
                            if (Main.Settings.NeutralBreakBox)
                            {
                                if (Main.Settings.BreakBoxOnTop)
                                {
                                    makeSmallerBoxRedux = true;
                                }
                                else
                                {
                                    makeSmallerBox = true;
                                }
                            }
                        }

                        // Drawn at this point, the box sits under the portrait and icons that
                        // follow.
                        if (makeSmallerBox)
                        {
                            GUI.color = cache.MoodColor;
                            if (!Main.TextureCache.ContainsKey(cache.SmallerRect))
                            {
                                Main.TextureCache.Add(cache.SmallerRect, new TextureCache());
                            }
                            var boxTex2 = Main.TextureCache[cache.SmallerRect].CreateBox(ref cache.SmallerRect, ref cache.Thickness);
                            GUI.DrawTexture(cache.SmallerRect, boxTex2);
                            GUI.color = defaultcolor;
                        }
                    }
                }
            }

            if (drawPortrait || (int) hidingMode >= 2)
            {
                if (highlight)
                {
                    if (!Main.TextureCache.ContainsKey(rect))
                    {
                        Main.TextureCache.Add(rect, new TextureCache());
                    }
                    var boxTex3 = Main.TextureCache[rect].CreateBox(ref rect, ref cache.Thickness);
                    GUI.DrawTexture(rect, boxTex3);
                }

                // On the map, brackets surround a selected pawn. In world view they appear only
                // for a member of a selected caravan.
                if (cache.Flag && !WorldRendererUtility.WorldRenderedNow)
                {
                    DrawSelectionOverlayOnGUI(colonist, ref cache.Rect2, colonistBar);
                }
                else if (WorldRendererUtility.WorldRenderedNow && cache.IsCaravanMember && cache.IsCaravanSelected)
                {
                    DrawCaravanSelectionOverlayOnGUI(cache.Caravan, ref cache.Rect2, colonistBar);
                }                
            }

            if (drawPortrait || hidingMode == HidingMode.ShowNameBoxPortrait)
            {
                // When the draft state has changed, the portrait is marked dirty so it renders
                // again. The flag is then cleared, so this happens once per change.
                if (Main.Settings.ForcePortrait && cache.DraftedChanged)
                {
                    PortraitsCache.SetDirty(colonist);
                    cache.DraftedChanged = false;
                }

                GUI.DrawTexture(cache.PawnTexturePosition, PortraitsCache.Get(colonist,
                    ColonistBarColonistDrawer.PawnTextureSize, ColonistBarColonistDrawer.PawnTextureCameraOffset, 1.28205f));
                // A dead pawn gets the dead overlay instead of status icons.
                if (dead)
                {
                    GUI.DrawTexture(rect, Main.DeadColonistTex);
                }
                else if (cache.HasIcon)
                {
                    GUI.color = cache.DefaultColor2;
                    DrawIcons(ref rect, colonistBar, cache);
                    GUI.color = defaultcolor;
                }
            }

            if (drawPortrait)
            {
                if (cache.Illness)
                {
                    // Only a severity of exactly 4 pulses. The pulsing alpha is written into the
                    // cached colour every frame.
                    if (cache.IllnessSeverity == 4f)
                    {
                        cache.IllnessColor.a = Pulser.PulseBrightness(1f, 0.6f);
                    }
                    GUI.color = cache.IllnessColor;
                    GUI.DrawTexture(cache.IllnessRect, Main.illness, ScaleMode.ScaleToFit);
                    GUI.color = defaultcolor;
                }

                if (cache.ThermalHot)
                {
                    // Serious and Critical stages pulse; milder stages draw at the cached colour's
                    // own alpha.
                    if (cache.HotSeverity == TemperatureInjuryStage.Serious || cache.HotSeverity == TemperatureInjuryStage.Critical)
                    {
                        cache.HotColor.a = Pulser.PulseBrightness(1f, 0.6f);
                    }
                    GUI.color = cache.HotColor;
                    GUI.DrawTexture(cache.HotRect, Main.thermal, ScaleMode.ScaleToFit);
                    GUI.color = defaultcolor;
                }

                if (cache.ThermalCold)
                {
                    if (cache.ColdSeverity == TemperatureInjuryStage.Serious || cache.ColdSeverity == TemperatureInjuryStage.Critical)
                    {
                        cache.ColdColor.a = Pulser.PulseBrightness(1f, 0.6f);
                    }
                    GUI.color = cache.ColdColor;
                    GUI.DrawTexture(cache.ColdRect, Main.thermal, ScaleMode.ScaleToFit);
                    GUI.color = defaultcolor;
                }

                if (cache.BleedingSize > 0f)
                {
                    // Only a bleed close to death flashes. The colour is set to pulsing white
                    // here, otherwise the current GUI colour is used.
                    if (cache.BleedingFlash)
                    {
                        GUI.color = new Color(1f, 1f, 1f, Pulser.PulseBrightness(1f, 0.6f));
                    }

                    // Drawn at the cached bleeding rectangle, scaled to fit so the icon keeps its
                    // proportions.
                    GUI.DrawTexture(cache.BleedingRect, Main.bleeding, ScaleMode.ScaleToFit);
                    GUI.color = defaultcolor;
                }
                
                // The on-top variant of the break box is drawn last, over the portrait, icons and
                // every marker.
                if (makeSmallerBoxRedux)
                {
                    GUI.color = cache.MoodColor;
                    if (!Main.TextureCache.ContainsKey(cache.SmallerRect))
                    {
                        Main.TextureCache.Add(cache.SmallerRect, new TextureCache());
                    }
                    var boxTex5 = Main.TextureCache[cache.SmallerRect].CreateBox(ref cache.SmallerRect, ref cache.Thickness);
                    GUI.DrawTexture(cache.SmallerRect, boxTex5);
                    GUI.color = defaultcolor;
                }
            }

            // The label shows whenever the portrait is drawn, and also in hiding modes numbered 1
            // or higher.
            if (drawPortrait || (int) hidingMode >= 1)
            {
                // AltLabel uses GenMapUI2, which draws only from rectangles precomputed in the
                // cache. Otherwise the game's label drawer is used, and the font is set back to
                // Small afterwards.
                if (Main.Settings.AltLabel)
                {
                    GenMapUI2.DrawPawnLabel(cache);
                }
                else
                {
                    GenMapUI.DrawPawnLabel(colonist, cache.LabelPos, cache.EntryRectAlpha, cache.LabelWidth,
                        Main.pawnLabelsCache);
                    Text.Font = GameFont.Small;
                }

            }

            // Leaves GUI.color at white for the code that draws next. Returning false skips the
            // original DrawColonist.
            GUI.color = Color.white;
            return false;
        }

        /// <summary>
        /// Icons are laid out left to right in slots 20×scale wide. The forming-caravan icon comes
        /// first, then at most one state icon picked by priority. Burning and inspired are added
        /// only if a full slot still fits before rect.xMax. Example: at scale 1 with iconPos.x 10
        /// and xMax 50, the caravan and state icons move x to 50. Then 50+20 &gt; 50, so burning is
        /// skipped.
        /// </summary>
        private static void DrawIcons(ref Rect rect, ColonistBar colonistBar, MoodCache cache)
        {
            var num = 20f * colonistBar.Scale;
            var iconPos = cache.IconPos;
            if (cache.IsFormingCaravan)
            {
                DrawIcon(Main.Icon_FormingCaravan, ref iconPos, ref cache.LabelFormingCaravan, colonistBar);
            }
            if (cache.InAggroMentalState)
            {
                DrawIcon(Main.Icon_MentalStateAggro, ref iconPos, ref cache.MentalStateLabel, colonistBar);
            }
            else if (cache.InMentalState)
            {
                DrawIcon(Main.Icon_MentalStateNonAggro, ref iconPos, ref cache.MentalStateLabel, colonistBar);
            }
            else if (cache.InMedicalRest)
            {
                DrawIcon(Main.Icon_MedicalRest, ref iconPos, ref cache.LabelMedicalRest, colonistBar);
            }
            else if (cache.IsAsleep)
            {
                DrawIcon(Main.Icon_Sleeping, ref iconPos, ref cache.LabelSleeping, colonistBar);
            }
            else if (cache.IsFleeing)
            {
                DrawIcon(Main.Icon_Fleeing, ref iconPos, ref cache.LabelFleeing, colonistBar);
            }
            else if (cache.IsAttacking)
            {
                DrawIcon(Main.Icon_Attacking, ref iconPos, ref cache.LabelAttacking, colonistBar);
            }
            else if (cache.IsIdle && GenDate.DaysPassed >= 1)
            {
                DrawIcon(Main.Icon_Idle, ref iconPos, ref cache.LabelIdle, colonistBar);
            }
            if ((cache.IsBurning) && (double) iconPos.x + (double) num <= (double) rect.xMax)
            {
                DrawIcon(Main.Icon_Burning, ref iconPos, ref cache.LabelBurning, colonistBar);
            }
            if ((cache.IsInspired && (double) iconPos.x + (double) num <= (double) rect.xMax))
            {
                DrawIcon(Main.Icon_Inspired, ref iconPos, ref cache.InspiredLabel, colonistBar);
            }
        }

        /// <summary>
        /// Draws a square icon with its tooltip, then moves pos right by one slot. Because pos is
        /// passed by ref, the caller's iconPos advances too.
        /// </summary>
        private static void DrawIcon(Texture2D icon, ref Vector2 pos, ref string tooltip, ColonistBar colonistBar)
        {
            var num = 20f * colonistBar.Scale;
            var position = new Rect(pos.x, pos.y, num, num);
            GUI.DrawTexture(position, icon);
            TooltipHandler.TipRegion(position, tooltip);
            pos.x += num;
        }

        /// <summary>
        /// A dead pawn's brackets are placed around its corpse, the thing that is actually
        /// selected. Brackets are scaled to 0.4×bar scale, with a 20×scale offset.
        /// </summary>
        private static void DrawSelectionOverlayOnGUI(Pawn colonist, ref Rect rect, ColonistBar colonistBar) // copy from ColonistBar
        {
            var thing = (Thing) colonist;
            if (colonist.Dead)
            {
                thing = colonist.Corpse;
            }

            var selectedTexScale = 0.4f * colonistBar.Scale;
            var selectedTexSize = new Vector2(
                SelectionDrawerUtility.SelectedTexGUI.width * selectedTexScale,
                SelectionDrawerUtility.SelectedTexGUI.height * selectedTexScale);
            SelectionDrawerUtility.CalculateSelectionBracketPositionsUI(Main.bracketLocs, thing, rect,
                SelectionDrawer.SelectTimes, selectedTexSize, 20f * colonistBar.Scale);

            DrawSelectionOverlayOnGUI(ref Main.bracketLocs, ref selectedTexScale);
        }

        /// <summary>
        /// Same as the pawn overlay, but uses the world-map selection times so the bracket
        /// animation follows the caravan's selection.
        /// </summary>
        private static void DrawCaravanSelectionOverlayOnGUI(Caravan caravan, ref Rect rect, ColonistBar colonistBar)
        {
            float selectedTexScale = 0.4f * colonistBar.Scale;
            var selectedTexSize = new Vector2(
                SelectionDrawerUtility.SelectedTexGUI.width * selectedTexScale,
                SelectionDrawerUtility.SelectedTexGUI.height * selectedTexScale);
            SelectionDrawerUtility.CalculateSelectionBracketPositionsUI(Main.bracketLocs, caravan, rect,
                WorldSelectionDrawer.SelectTimes, selectedTexSize, 20f * colonistBar.Scale);
            DrawSelectionOverlayOnGUI(ref Main.bracketLocs, ref selectedTexScale);
        }

        /// <summary>
        /// Draws one bracket per corner, rotated 90, 180, 270 and 360 degrees in turn. bracketLocs
        /// must hold at least four entries.
        /// </summary>
        private static void DrawSelectionOverlayOnGUI(ref Vector2[] bracketLocs, ref float selectedTexScale)
        {
            var num = 90;
            for (var i = 0; i < 4; i++)
            {
                Widgets.DrawTextureRotated(bracketLocs[i], SelectionDrawerUtility.SelectedTexGUI, num, selectedTexScale);
                num += 90;
            }
        }
    }


    [StaticConstructorOnStartup] // original class partly copied from GenMapUI
    public static class GenMapUI2
    {
        /// <summary>
        /// A translucent red overlay with alpha 0.25, built once when the class is set up.
        /// </summary>
        public static readonly Texture2D OverlayHealthTex = SolidColorMaterials.NewSolidColorTexture(new Color(1f, 0f, 0f, 0.25f));
        public static void DrawPawnLabel(MoodCache cache)
        {
            Text.Font = GameFont.Tiny;
            GUI.color = new Color(1f, 1f, 1f, cache.EntryRectAlpha);
            GUI.DrawTexture(cache.LabelRect, TexUI.GrayTextBG);
            // A health value of 0.999 or above counts as full health, so no overlay is drawn.
            if (cache.HealthLevelPercent < 0.999f)
            {
                GUI.DrawTexture(cache.LabelRect3, BaseContent.ClearTex);
                GUI.DrawTexture(cache.LabelRect4, OverlayHealthTex);
            }
            
            GUI.color = cache.PawnNameColor;
            Text.Anchor = TextAnchor.UpperCenter;
            GUI.Label(cache.LabelRect2, cache.PawnLabel, Text.CurFontStyle);

            // Drafted pawns get a white line at the cached DraftLine rectangle, tinted by the
            // current name colour.
            if (cache.IsDrafted)
            {
                GUI.DrawTexture(cache.DraftLine, BaseContent.WhiteTex); // line
            }

            // Puts colour, anchor and font back to their defaults so later GUI code is not
            // affected.
            GUI.color = Color.white;
            Text.Anchor = TextAnchor.UpperLeft;
            Text.Font = GameFont.Small;
        }
    }
}
