/*
 * Draws the tactical battle arena with Unity's immediate-mode GUI: the two front units with
 * phase-driven animation and effects, their info boxes, the central damage arrows with an
 * explanatory footer, the roster strips and a summary line. While a clash visual runs, values come
 * from tacticalCurrentSnapshot; otherwise they come from the live front units of
 * tacticalBattleState. The shared fields tacticalVisualPhase and tacticalVisualElapsedTime decide
 * which effects, HP values and texts appear. DrawBattlefieldArenaVisuals and
 * DrawBattlefieldRostersAndSummary are the entry points, and each rebuilds its layout from the
 * passed coords on every call, so both must run inside GUI drawing.
 */
using UnityEngine;
using System.Linq;
using BraleMex.TacticalBattle;

namespace BraleMex
{
    public partial class WorldGame : MonoBehaviour
    {
        /// <summary>
        /// Builds one frame of the front-line clash: it resolves unit types, HP and damage once,
        /// turns the elapsed time into offsets, scales, effect textures and interpolated HP, then
        /// draws units, effects, damage numbers, info boxes and the center arrows in that order.
        /// </summary>
        private void DrawBattlefieldArenaVisuals(TacticalBattleLayout.BattlefieldVisualCoords coords, bool isMobile)
        {
            // These locals are filled from exactly one of three sources below, so the drawing code
            // after the branch never needs to know which one applied.
            TacticalUnitType attType;
            TacticalUnitType defType;
            int oldAHp;
            int newAHp;
            int oldDHp;
            int newDHp;
            int attDmg;
            int defDmg;
            bool attAdv;
            bool defAdv;

            // During a clash, the snapshot's before and after values drive the animation, so the
            // arena shows the recorded result rather than the live state, which may already have
            // moved on.
            if (tacticalCurrentSnapshot != null && tacticalVisualPhase != TacticalClashVisualPhase.NotStarted)
            {
                attType = tacticalCurrentSnapshot.AttackerType;
                defType = tacticalCurrentSnapshot.DefenderType;
                oldAHp = tacticalCurrentSnapshot.AttackerHpBefore;
                newAHp = tacticalCurrentSnapshot.AttackerHpAfter;
                oldDHp = tacticalCurrentSnapshot.DefenderHpBefore;
                newDHp = tacticalCurrentSnapshot.DefenderHpAfter;
                attDmg = tacticalCurrentSnapshot.AttackerDamageDealt;
                defDmg = tacticalCurrentSnapshot.DefenderDamageDealt;
                attAdv = tacticalCurrentSnapshot.AttackerHasAdvantage;
                defAdv = tacticalCurrentSnapshot.DefenderHasAdvantage;
            }
            else
            {
                // Without a running clash, this previews the current front units; both rosters
                // must have a front unit for the real values to be used.
                TacticalUnitInstance attUnit = tacticalBattleState.Attacker.FrontUnit;
                TacticalUnitInstance defUnit = tacticalBattleState.Defender.FrontUnit;
                if (attUnit == null || defUnit == null)
                {
                    // If either side has no front unit, fixed placeholder types and numbers are
                    // shown so the arena still has something to draw.
                    attType = TacticalUnitType.Taarruz;
                    defType = TacticalUnitType.Muhafiz;
                    oldAHp = 6;
                    newAHp = 6;
                    oldDHp = 6;
                    newDHp = 6;
                    attDmg = 4;
                    defDmg = 4;
                    attAdv = false;
                    defAdv = false;
                }
                else
                {
                    // In a preview, before and after HP are equal, so no HP change is animated.
                    // Damage is the base stat plus 2 for a type advantage: an Attack of 4 with
                    // advantage gives 6. The defender's output uses its Defense stat, not Attack.
                    attType = attUnit.Type;
                    defType = defUnit.Type;
                    oldAHp = attUnit.CurrentHp;
                    newAHp = attUnit.CurrentHp;
                    oldDHp = defUnit.CurrentHp;
                    newDHp = defUnit.CurrentHp;
                    attAdv = attUnit.Definition.HasAdvantageAgainst(defType);
                    defAdv = defUnit.Definition.HasAdvantageAgainst(attType);
                    attDmg = attUnit.Definition.Attack + (attAdv ? 2 : 0);
                    defDmg = defUnit.Definition.Defense + (defAdv ? 2 : 0);
                }
            }

            // t is the total time since the clash began; each phase below subtracts its own start
            // time, so phases must follow each other on this one clock.
            float t = tacticalVisualElapsedTime;

            // Animation offsets, scales and displayed health
            Vector2 attOffset = Vector2.zero;
            Vector2 defOffset = Vector2.zero;
            float attScale = 1.0f;
            float defScale = 1.0f;
            // Display HP starts at the pre-clash values, so Windup and Strike show HP from before
            // the blow.
            float displayAttHp = oldAHp;
            float displayDefHp = oldDHp;

            Texture2D attMuzzle = null;
            Rect attMuzzleRect = Rect.zero;
            Texture2D defMuzzle = null;
            Rect defMuzzleRect = Rect.zero;

            Texture2D attProjectile = null;
            Rect attProjectileRect = Rect.zero;
            Texture2D defProjectile = null;
            Rect defProjectileRect = Rect.zero;

            // Effects drawn on the attacker (defender slash, impact) and on the defender (attacker slash, impact)
            Texture2D attTargetFx = null;
            Rect attTargetFxRect = Rect.zero;
            Texture2D defTargetFx = null;
            Rect defTargetFxRect = Rect.zero;

            // Reduced motion suppresses only offsets and effect textures; the HP interpolation in
            // Impact and the shrinking in Resolve still happen.
            bool reducedMotion = IsReducedMotion;

            // Unit rects, muzzle positions and target centers share the same geometry helpers as the drawing code.
            Rect attRect = TacticalBattle35Visuals.GetUnitDrawRect(attType, coords.AttackerFoot.x, coords.AttackerFoot.y, coords.UnitVisibleHeight, true);
            Rect defRect = TacticalBattle35Visuals.GetUnitDrawRect(defType, coords.DefenderFoot.x, coords.DefenderFoot.y, coords.UnitVisibleHeight, false);

            Vector2 attMuzzlePos = TacticalBattle35Visuals.GetTopcuMuzzlePosition(attRect, true);
            Vector2 defMuzzlePos = TacticalBattle35Visuals.GetTopcuMuzzlePosition(defRect, false);
            Vector2 attTargetCenter = TacticalBattle35Visuals.GetUnitTargetCenter(attRect);
            Vector2 defTargetCenter = TacticalBattle35Visuals.GetUnitTargetCenter(defRect);

            // =============================================================
            // Phase animation & projectile math
            // =============================================================
            switch (tacticalVisualPhase)
            {
                case TacticalClashVisualPhase.Windup:
                    if (!reducedMotion)
                    {
                        // Windup maps t from 0 to 0.15 onto 0..1; sin(πp) rises to 1 and falls
                        // back to 0, so the attacker leans forward and the defender leans back,
                        // then both return.
                        float phaseProgress = Mathf.Clamp01(t / 0.15f);
                        attOffset.x = Mathf.Sin(phaseProgress * Mathf.PI) * (isMobile ? 5f : 10f);
                        defOffset.x = -Mathf.Sin(phaseProgress * Mathf.PI) * (isMobile ? 3f : 6f);
                    }
                    break;

                case TacticalClashVisualPhase.Strike:
                    // Maps t = 0.15 to 0 and t = 0.40 to 1; the same progress value drives both
                    // sides so their strikes stay in sync.
                    float strikeProgress = Mathf.Clamp01((t - 0.15f) / 0.25f);
                    if (!reducedMotion)
                    {
                        // Attacker Strike animation
                        if (attType == TacticalUnitType.Topcu)
                        {
                            // A Topcu attacker moves in the negative x direction as recoil instead
                            // of lunging forward.
                            attOffset.x = -Mathf.Sin(strikeProgress * Mathf.PI) * (isMobile ? 4f : 8f); // Recoil
                            // The muzzle flash covers the first 45% of the strike across three
                            // frames: at progress 0.3, 0.3/0.45·3 = 2, so it shows frame 3. The
                            // clamp keeps the frame between 1 and 3.
                            if (strikeProgress <= 0.45f)
                            {
                                attMuzzle = TacticalBattle35Visuals.GetMuzzleFrame(Mathf.Clamp(Mathf.FloorToInt((strikeProgress / 0.45f) * 3f) + 1, 1, 3));
                                float muzSize = isMobile ? 36f : 60f;
                                // The flash starts 20% of its size behind the muzzle, so most of
                                // it extends forward of the barrel.
                                attMuzzleRect = new Rect(attMuzzlePos.x - (muzSize * 0.2f), attMuzzlePos.y - (muzSize * 0.5f), muzSize, muzSize);
                            }
                            attProjectile = TacticalBattle35Visuals.TexProjectile;
                            float projSize = isMobile ? 18f : 30f;
                            // The projectile travels linearly from the muzzle and reaches the
                            // defender's target center exactly at progress 1.
                            Vector2 projPos = Vector2.Lerp(attMuzzlePos, defTargetCenter, strikeProgress);
                            attProjectileRect = new Rect(projPos.x - (projSize * 0.5f), projPos.y - (projSize * 0.5f), projSize, projSize);
                        }
                        else
                        {
                            // Melee lunge slash animation
                            attOffset.x = Mathf.Sin(strikeProgress * Mathf.PI) * (isMobile ? 18f : 40f);
                            // Melee slashes appear only once the lunge is 40% done. At progress
                            // 0.7, (0.3/0.6)·3 = 1.5, which floors to 1 and gives frame 2; at
                            // progress 1.0 the value 4 is clamped to 3.
                            if (strikeProgress >= 0.4f)
                            {
                                defTargetFx = TacticalBattle35Visuals.GetSlashFrame(Mathf.Clamp(Mathf.FloorToInt(((strikeProgress - 0.4f) / 0.6f) * 3f) + 1, 1, 3));
                                float slashSize = isMobile ? 44f : 80f;
                                defTargetFxRect = new Rect(defTargetCenter.x - (slashSize * 0.5f), defTargetCenter.y - (slashSize * 0.5f), slashSize, slashSize);
                            }
                        }

                        // Defender Strike animation
                        if (defType == TacticalUnitType.Topcu)
                        {
                            // The defender faces the other way, so its recoil is positive x,
                            // mirroring the attacker's negative recoil.
                            defOffset.x = Mathf.Sin(strikeProgress * Mathf.PI) * (isMobile ? 4f : 8f); // Recoil
                            if (strikeProgress <= 0.45f)
                            {
                                defMuzzle = TacticalBattle35Visuals.GetMuzzleFrame(Mathf.Clamp(Mathf.FloorToInt((strikeProgress / 0.45f) * 3f) + 1, 1, 3));
                                float muzSize = isMobile ? 36f : 60f;
                                // With 80% of the width placed before the muzzle, the defender's
                                // flash extends leftward, matching the horizontal flip applied
                                // when it is drawn.
                                defMuzzleRect = new Rect(defMuzzlePos.x - (muzSize * 0.8f), defMuzzlePos.y - (muzSize * 0.5f), muzSize, muzSize);
                            }
                            defProjectile = TacticalBattle35Visuals.TexProjectile;
                            float projSize = isMobile ? 18f : 30f;
                            Vector2 projPos = Vector2.Lerp(defMuzzlePos, attTargetCenter, strikeProgress);
                            defProjectileRect = new Rect(projPos.x - (projSize * 0.5f), projPos.y - (projSize * 0.5f), projSize, projSize);
                        }
                        else
                        {
                            // Melee lunge slash animation
                            defOffset.x = -Mathf.Sin(strikeProgress * Mathf.PI) * (isMobile ? 14f : 30f);
                            // The defender's lunge above is shorter than the attacker's (30
                            // against 40 on desktop), but its slash uses the same 0.4 threshold
                            // and frame formula.
                            if (strikeProgress >= 0.4f)
                            {
                                attTargetFx = TacticalBattle35Visuals.GetSlashFrame(Mathf.Clamp(Mathf.FloorToInt(((strikeProgress - 0.4f) / 0.6f) * 3f) + 1, 1, 3));
                                float slashSize = isMobile ? 44f : 80f;
                                attTargetFxRect = new Rect(attTargetCenter.x - (slashSize * 0.5f), attTargetCenter.y - (slashSize * 0.5f), slashSize, slashSize);
                            }
                        }
                    }
                    break;

                case TacticalClashVisualPhase.Impact:
                    // Impact maps t = 0.40 to 0 and t = 0.55 to 1.
                    float impactProgress = Mathf.Clamp01((t - 0.40f) / 0.15f);
                    if (!reducedMotion)
                    {
                        // sin(πp·4) completes two full oscillations during the phase, shaking both
                        // units together in the same direction.
                        attOffset.x = Mathf.Sin(impactProgress * Mathf.PI * 4f) * (isMobile ? 3f : 6f);
                        defOffset.x = Mathf.Sin(impactProgress * Mathf.PI * 4f) * (isMobile ? 3f : 6f);

                        // One shared frame index lasts a third of the phase each; at p = 1 the
                        // value 4 is clamped to 3.
                        int imFrame = Mathf.Clamp(Mathf.FloorToInt(impactProgress * 3f) + 1, 1, 3);
                        float imSize = isMobile ? 44f : 84f;

                        attTargetFx = TacticalBattle35Visuals.GetImpactFrame(imFrame);
                        attTargetFxRect = new Rect(attTargetCenter.x - (imSize * 0.5f), attTargetCenter.y - (imSize * 0.5f), imSize, imSize);

                        defTargetFx = TacticalBattle35Visuals.GetImpactFrame(imFrame);
                        defTargetFxRect = new Rect(defTargetCenter.x - (imSize * 0.5f), defTargetCenter.y - (imSize * 0.5f), imSize, imSize);
                    }
                    // HP slides linearly toward the result: with an old value of 6, a new value of
                    // 2 and p = 0.5, the display shows 4.
                    displayAttHp = Mathf.Lerp((float)oldAHp, (float)newAHp, impactProgress);
                    displayDefHp = Mathf.Lerp((float)oldDHp, (float)newDHp, impactProgress);
                    break;

                case TacticalClashVisualPhase.Resolve:
                    // Resolve maps t = 0.55 to 0 and t = 1.15 to 1. A unit at 0 HP or below
                    // shrinks from full size to 35%, and survivors keep scale 1.
                    float resProgress = Mathf.Clamp01((t - 0.55f) / 0.6f);
                    displayAttHp = newAHp;
                    displayDefHp = newDHp;
                    if (newAHp <= 0)
                    {
                        attScale = Mathf.Lerp(1f, 0.35f, resProgress);
                    }
                    if (newDHp <= 0)
                    {
                        defScale = Mathf.Lerp(1f, 0.35f, resProgress);
                    }
                    break;

                // The held result shows the same end state as a finished Resolve, without
                // depending on time.
                case TacticalClashVisualPhase.HoldingResult:
                    displayAttHp = newAHp;
                    displayDefHp = newDHp;
                    if (newAHp <= 0)
                    {
                        attScale = 0.35f;
                    }
                    if (newDHp <= 0)
                    {
                        defScale = 0.35f;
                    }
                    break;
            }

            // Scale and offset come from the phase switch; both stay at their neutral values in
            // phases that set none.
            TacticalBattle35Visuals.DrawUnitOnPlinth(attType, coords.AttackerFoot.x, coords.AttackerFoot.y, coords.UnitVisibleHeight, true, TacticalBattle35Visuals.ColorAttacker, attScale, attOffset);
            TacticalBattle35Visuals.DrawUnitOnPlinth(defType, coords.DefenderFoot.x, coords.DefenderFoot.y, coords.UnitVisibleHeight, false, TacticalBattle35Visuals.ColorDefender, defScale, defOffset);

            // 5. Draw Muzzle Flashes, Projectiles, Slashes and Impacts
            //    Defender muzzle, defender projectile and effects on the attacker are mirrored horizontally.
            if (attMuzzle != null)
            {
                GUI.DrawTexture(attMuzzleRect, attMuzzle);
            }
            if (defMuzzle != null)
            {
                // The texture rect (1, 0, -1, 1) samples u from 1 to 0, flipping the image
                // horizontally.
                GUI.DrawTextureWithTexCoords(defMuzzleRect, defMuzzle, new Rect(1f, 0f, -1f, 1f));
            }

            if (attProjectile != null)
            {
                GUI.DrawTexture(attProjectileRect, attProjectile);
            }
            if (defProjectile != null)
            {
                GUI.DrawTextureWithTexCoords(defProjectileRect, defProjectile, new Rect(1f, 0f, -1f, 1f));
            }
            if (attTargetFx != null)
            {
                // Effects landing on the attacker are flipped, the same way as the defender's own
                // flash and projectile.
                GUI.DrawTextureWithTexCoords(attTargetFxRect, attTargetFx, new Rect(1f, 0f, -1f, 1f));
            }
            if (defTargetFx != null)
            {
                GUI.DrawTexture(defTargetFxRect, defTargetFx);
            }

            // 6. Draw Floating Damage numbers
            if (tacticalVisualPhase == TacticalClashVisualPhase.Impact ||
                tacticalVisualPhase == TacticalClashVisualPhase.Resolve ||
                tacticalVisualPhase == TacticalClashVisualPhase.HoldingResult)
            {
                // In Impact the alpha follows impact progress. Later phases ramp it from t = 0.40
                // over 0.75 s, reaching 1 at t = 1.15.
                float floatAlpha = tacticalVisualPhase == TacticalClashVisualPhase.Impact ? Mathf.Clamp01((t - 0.40f) / 0.15f) : Mathf.Clamp01((t - 0.40f) / 0.75f);
                // The number above the attacker is the damage the defender dealt to it, and the
                // reverse for the defender.
                TacticalBattle35Visuals.DrawFloatingDamage(new Vector2(attTargetCenter.x, attTargetCenter.y - (coords.UnitVisibleHeight * 0.1f)), defDmg, floatAlpha);
                TacticalBattle35Visuals.DrawFloatingDamage(new Vector2(defTargetCenter.x, defTargetCenter.y - (coords.UnitVisibleHeight * 0.1f)), attDmg, floatAlpha);
            }

            // Display HP is a float, so mid-Impact values pass through to the info box's health
            // bar.
            DrawUnitInfoBox(coords.AttackerInfoBox, attType, displayAttHp, true, isMobile);
            DrawUnitInfoBox(coords.DefenderInfoBox, defType, displayDefHp, false, isMobile);

            DrawClashCenterArrows(coords.ClashCenterBox, attDmg, defDmg, attAdv, defAdv, attType, defType, isMobile);
        }

        /// <summary>
        /// Draws one side's panel: a colored top strip, badge, side label, unit name, and an HP bar
        /// with text, with layout sizes that depend on isMobile.
        /// </summary>
        private void DrawUnitInfoBox(Rect boxRect, TacticalUnitType type, float currentHp, bool isAttacker, bool isMobile)
        {
            TacticalBattle35Visuals.DrawPanel(boxRect);

            // Accent top border in the side's color
            Color accColor = isAttacker ? TacticalBattle35Visuals.ColorAttacker : TacticalBattle35Visuals.ColorDefender;
            // A 2-pixel strip across the panel's top edge in the side color.
            TacticalBattle35Visuals.DrawSolidRect(new Rect(boxRect.x, boxRect.y, boxRect.width, 2f), accColor);

            // Stats come from the type's definition, so MaxHp here is the definition's value, not
            // the instance's.
            TacticalUnitDefinition def = TacticalBattleEngine.GetDefinition(type);
            float padding = isMobile ? 6f : 12f;

            // Player Badge texture
            float bSize = isMobile ? 22f : 30f;
            Texture2D badgeTex = isAttacker ? TacticalBattle35Visuals.TexAttackerBadge : TacticalBattle35Visuals.TexDefenderBadge;
            if (badgeTex != null)
            {
                GUI.DrawTexture(new Rect(boxRect.x + padding, boxRect.y + (isMobile ? 6f : 10f), bSize, bSize), badgeTex);
            }

            // Unit Name
            float titleX = boxRect.x + padding + bSize + 6f;
            GUIStyle smallGoldStyle = AtlasText(isMobile ? 10 : 13, false, TextAnchor.MiddleLeft);
            smallGoldStyle.normal.textColor = accColor;
            // The side label and the unit name sit to the right of the badge in a fixed
            // 130-pixel-wide area.
            AtlasGraphics.Label(new Rect(titleX, boxRect.y + 4f, 130f, 16f), isAttacker ? "Saldıran Birlik" : "Savunan Birlik", smallGoldStyle);

            GUIStyle unitNameStyle = AtlasText(isMobile ? 13 : 18, true, TextAnchor.MiddleLeft);
            unitNameStyle.normal.textColor = TacticalBattle35Visuals.ColorTextPrimary;
            AtlasGraphics.Label(new Rect(titleX, boxRect.y + (isMobile ? 18f : 22f), 130f, 22f), def.Name, unitNameStyle);

            // Health Bar & Text
            float barY = boxRect.y + (isMobile ? 40f : 50f);
            float barW = boxRect.width - (padding * 2f);
            float barH = isMobile ? 10f : 14f;
            Rect barRect = new Rect(boxRect.x + padding, barY, barW, barH);

            // The bar color uses the float HP, so it changes during interpolation: 1 is red, 3 is
            // gold, 5 is green.
            Color hColor = currentHp <= 1.5f ? TacticalBattle35Visuals.ColorDamageRed : (currentHp <= 3.5f ? TacticalBattle35Visuals.ColorGold : TacticalBattle35Visuals.ColorHealthGreen);
            TacticalBattle35Visuals.DrawHealthBar(barRect, currentHp, def.MaxHp, hColor);

            // The text uses rounded HP and has three cases: 0 or below, at or above max (which
            // shows max/max), and anything in between.
            int hpInt = Mathf.RoundToInt(currentHp);
            string healthText;
            if (hpInt <= 0) healthText = "0 can (Elendi)";
            else if (hpInt >= def.MaxHp) healthText = def.MaxHp + " / " + def.MaxHp + " Can";
            else healthText = hpInt + " can kaldı";

            float hpLabW = isMobile ? 90f : 110f;
            GUIStyle hpValStyle = AtlasText(isMobile ? 11 : 14, true, TextAnchor.MiddleRight);
            // The text color follows the same rounded value: red when eliminated, gold when
            // damaged, primary at full HP.
            hpValStyle.normal.textColor = (hpInt <= 0) ? TacticalBattle35Visuals.ColorDamageRed : (hpInt < def.MaxHp ? TacticalBattle35Visuals.ColorGold : TacticalBattle35Visuals.ColorTextPrimary);
            AtlasGraphics.Label(new Rect(boxRect.xMax - padding - hpLabW, boxRect.y + 4f, hpLabW, 20f), healthText, hpValStyle);
        }

        /// <summary>
        /// Draws the attacker arrow above the defender arrow, centered in the box, followed by a
        /// wrapped footer that explains the numbers.
        /// </summary>
        private void DrawClashCenterArrows(Rect centerBox, int attDmg, int defDmg, bool attAdv, bool defAdv, TacticalUnitType attType, TacticalUnitType defType, bool isMobile)
        {
            float arrowH = isMobile ? 22f : 36f;
            float arrowW = centerBox.width * (isMobile ? 0.94f : 0.85f);
            // midOffset is the x position that centers the narrower arrows inside the box.
            float midOffset = centerBox.x + (centerBox.width - arrowW) / 2f;

            // Once the clash has landed (Impact and later), the arrows show the damage actually
            // dealt.
            bool isActive = (tacticalVisualPhase == TacticalClashVisualPhase.Impact ||
                             tacticalVisualPhase == TacticalClashVisualPhase.Resolve ||
                             tacticalVisualPhase == TacticalClashVisualPhase.HoldingResult);

            // Arrow values: actual damage once the clash lands, otherwise base power plus advantage
            TacticalUnitDefinition attDef = TacticalBattleEngine.GetDefinition(attType);
            TacticalUnitDefinition defDef = TacticalBattleEngine.GetDefinition(defType);
            // Before impact, the arrows show base power plus 2 for advantage: an Attack of 3 with
            // advantage gives 5.
            int attOutputBaseline = isActive ? attDmg : (attAdv ? attDef.Attack + 2 : attDef.Attack);
            int defOutputBaseline = isActive ? defDmg : (defAdv ? defDef.Defense + 2 : defDef.Defense);

            // Top Arrow (Attacker)
            TacticalBattle35Visuals.DrawAttackArrow(new Rect(midOffset, centerBox.y + 2f, arrowW, arrowH), attOutputBaseline, true, TacticalBattle35Visuals.ColorAttacker, attAdv);

            // Bottom Arrow (Defender)
            Rect defArrowRect = new Rect(midOffset, centerBox.y + arrowH + (isMobile ? 3f : 8f), arrowW, arrowH);
            TacticalBattle35Visuals.DrawAttackArrow(defArrowRect, defOutputBaseline, false, TacticalBattle35Visuals.ColorDefender, defAdv);

            // The footer starts just below the defender arrow.
            float cursorY = defArrowRect.yMax + (isMobile ? 2f : 6f);

            // Tactical Clash Prediction / Play-by-Play footer strip
            string clashReasoning;
            Color reasoningColor;
            // Rules version 2 counts as luck mode, which adds the luck wording to every footer
            // variant.
            bool isLuckMode = tacticalBattleState != null && tacticalBattleState.CombatRulesVersion == 2;

            // A full breakdown of power, advantage and luck appears only after impact, in luck
            // mode, with a snapshot present.
            if (isActive && isLuckMode && tacticalCurrentSnapshot != null)
            {
                int attLuck = tacticalCurrentSnapshot.AttackerLuckAdjustment;
                int defLuck = tacticalCurrentSnapshot.DefenderLuckAdjustment;

                // Only the sign of each luck adjustment picks the text; zero adds nothing.
                string attPlusText = attLuck > 0 ? " +1 etkili vuruş" : (attLuck < 0 ? " −1 zayıf vuruş" : "");
                string defPlusText = defLuck > 0 ? " +1 etkili vuruş" : (defLuck < 0 ? " −1 zayıf vuruş" : "");

                string attLine = attDef.Name + ": " + attDef.Attack + " güç" + (attAdv ? " +2 üstünlük" : "") + attPlusText + " = " + attDmg + " hasar";
                string defLine = defDef.Name + ": " + defDef.Defense + " güç" + (defAdv ? " +2 üstünlük" : "") + defPlusText + " = " + defDmg + " hasar";
                clashReasoning = attLine + "  ·  " + defLine;
                // Gold marks a clash where any modifier applied; otherwise the line uses the
                // primary color.
                reasoningColor = (attLuck != 0 || defLuck != 0 || attAdv || defAdv) ? TacticalBattle35Visuals.ColorGold : TacticalBattle35Visuals.ColorTextPrimary;
            }
            else if (attAdv)
            {
                // The attacker's advantage is checked first, so if both sides have one, only the
                // attacker's is described.
                clashReasoning = "★ " + attDef.Name + ", " + defDef.Name + "'a karşı güçlüdür (+2 tür üstünlüğü)." + (isLuckMode ? " [±1 şans payı]" : "");
                reasoningColor = TacticalBattle35Visuals.ColorGold;
            }
            else if (defAdv)
            {
                clashReasoning = "★ " + defDef.Name + ", " + attDef.Name + "'a karşı güçlüdür (+2 tür üstünlüğü)." + (isLuckMode ? " [±1 şans payı]" : "");
                reasoningColor = TacticalBattle35Visuals.ColorGold;
            }
            else
            {
                clashReasoning = isLuckMode ? "Tür üstünlüğü yok · Temel güçler çarpışıyor [±1 şans payı]." : "Tür üstünlüğü yok (Temel güçler çarpışıyor).";
                reasoningColor = TacticalBattle35Visuals.ColorTextSecondary;
            }

            // A new style is built on every call; with wordWrap on, CalcHeight measures the
            // wrapped text against the box width so long explanations get a tall enough rect.
            GUIStyle footerStyle = new GUIStyle(GUI.skin.label)
            {
                font = AtlasGraphics.BodyFont,
                fontSize = isMobile ? 11 : 14,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter,
                wordWrap = true
            };
            footerStyle.normal.textColor = reasoningColor;
            float footH = footerStyle.CalcHeight(new GUIContent(clashReasoning), centerBox.width);

            AtlasGraphics.Label(new Rect(centerBox.x, cursorY, centerBox.width, footH), clashReasoning, footerStyle);
        }

        /// <summary>
        /// Draws both roster strips and then the summary box; it reads tacticalBattleState
        /// directly, so that state must be set.
        /// </summary>
        private void DrawBattlefieldRostersAndSummary(TacticalBattleLayout.BattlefieldVisualCoords coords, bool isMobile)
        {
            // 1. Draw Attacker Roster Strip
            DrawRosterStrip(coords.AttackerRosterStrip, tacticalBattleState.Attacker, true, isMobile);

            // 2. Draw Defender Roster Strip
            DrawRosterStrip(coords.DefenderRosterStrip, tacticalBattleState.Defender, false, isMobile);

            // 3. Draw Middle Clash Summary
            DrawClashSummaryBox(coords.MiddleSummaryBox, isMobile);
        }

        /// <summary>
        /// Lays out one card per unit across the strip and marks each card as fallen, active or
        /// waiting, using snapshot HP during a clash and live HP otherwise.
        /// </summary>
        private void DrawRosterStrip(Rect stripRect, TacticalRoster combatant, bool isAttacker, bool isMobile)
        {
            int count = combatant.Units.Count;
            // An empty roster draws nothing, which also avoids dividing by zero below.
            if (count == 0) return;

            float gap = 4f;
            // Cards share the width left after the gaps: a 300-wide strip with 3 units gives (300
            // − 8)/3 ≈ 97.3 each.
            float boxW = (stripRect.width - (gap * (count - 1))) / count;

            bool isRevealing = (tacticalVisualPhase != TacticalClashVisualPhase.NotStarted && tacticalCurrentSnapshot != null);
            // Before the blow lands the strip shows HP from before the clash, and from Impact
            // onward it shows HP from after, in step with the arena.
            bool usesBeforeSnapshotHp = tacticalVisualPhase == TacticalClashVisualPhase.Windup ||
                tacticalVisualPhase == TacticalClashVisualPhase.Strike;
            int activeIndexForReveal = -1;
            int[] displayRosterHps = null;

            if (isRevealing)
            {
                // The active card is the roster index recorded in the snapshot, not the current
                // front unit.
                activeIndexForReveal = isAttacker ? tacticalCurrentSnapshot.AttackerRosterIndex : tacticalCurrentSnapshot.DefenderRosterIndex;

                if (usesBeforeSnapshotHp)
                {
                    displayRosterHps = isAttacker ? tacticalCurrentSnapshot.AttackerRosterHpBefore : tacticalCurrentSnapshot.DefenderRosterHpBefore;
                }
                else
                {
                    displayRosterHps = isAttacker ? tacticalCurrentSnapshot.AttackerRosterHpAfter : tacticalCurrentSnapshot.DefenderRosterHpAfter;
                }
            }
            else
            {
                var realFront = combatant.FrontUnit;
                if (realFront != null)
                {
                    // Outside a clash, the live front unit's position in Units marks the active
                    // card; with no front unit, no card is active.
                    activeIndexForReveal = GetUnitRosterIndex(combatant.Units, realFront);
                }

                // Copies the live HP of every unit in roster order.
                displayRosterHps = combatant.Units.Select(u => u.CurrentHp).ToArray();
            }

            for (int i = 0; i < count; i++)
            {
                TacticalUnitInstance u = combatant.Units[i];
                Rect boxRect = new Rect(stripRect.x + (i * (boxW + gap)), stripRect.y, boxW, stripRect.height);

                // If the HP array is shorter than the roster, the remaining cards fall back to
                // live HP.
                int dispHp = (displayRosterHps != null && i < displayRosterHps.Length) ? displayRosterHps[i] : u.CurrentHp;
                TacticalBattle35Visuals.UnitRosterStatus status;
                // Fallen takes precedence, so an active unit at 0 HP is drawn as fallen.
                if (dispHp <= 0)
                {
                    status = TacticalBattle35Visuals.UnitRosterStatus.Fallen;
                }
                else if (i == activeIndexForReveal)
                {
                    status = TacticalBattle35Visuals.UnitRosterStatus.Active;
                }
                else
                {
                    status = TacticalBattle35Visuals.UnitRosterStatus.Waiting;
                }

                // Card numbers shown are one-based positions.
                TacticalBattle35Visuals.DrawRosterStripCard(boxRect, u.Type, i + 1, dispHp, u.Definition.MaxHp, status, isAttacker, isMobile);
            }
        }

        /// <summary>
        /// Shows one wrapped line in the middle panel: a progress note during a clash, the result
        /// or the next prediction while holding, or the expected outcome beforehand.
        /// </summary>
        private void DrawClashSummaryBox(Rect summaryRect, bool isMobile)
        {
            TacticalBattle35Visuals.DrawPanel(summaryRect);
            GUIStyle summaryStyle = AtlasText(isMobile ? 11 : 14, true, TextAnchor.MiddleCenter);
            summaryStyle.wordWrap = true;
            summaryStyle.clipping = TextClipping.Overflow;

            // Every phase other than NotStarted and HoldingResult shows the progress text and
            // stops here.
            if (tacticalVisualPhase != TacticalClashVisualPhase.NotStarted && tacticalVisualPhase != TacticalClashVisualPhase.HoldingResult)
            {
                summaryStyle.normal.textColor = AtlasAccent;
                AtlasGraphics.Label(summaryRect, "⚔ Çarpışma sürüyor...", summaryStyle);
                return;
            }

            if (tacticalVisualPhase == TacticalClashVisualPhase.HoldingResult && tacticalCurrentSnapshot != null)
            {
                // When the battle has ended, the held result names who was eliminated, using the
                // snapshot's after values.
                if (tacticalBattleState != null && tacticalBattleState.Outcome != TacticalBattleOutcome.Ongoing)
                {
                    summaryStyle.normal.textColor = TacticalBattle35Visuals.ColorDamageRed;
                    string defMessage;
                    // The message has three cases: both sides at 0 or below, only the attacker,
                    // and otherwise the defender named as eliminated.
                    if (tacticalCurrentSnapshot.AttackerHpAfter <= 0 && tacticalCurrentSnapshot.DefenderHpAfter <= 0)
                    {
                        defMessage = "☠ İki birlik de elendi.";
                    }
                    else if (tacticalCurrentSnapshot.AttackerHpAfter <= 0)
                    {
                        defMessage = "☠ Saldıran elendi. " + TacticalBattleEngine.GetDefinition(tacticalCurrentSnapshot.DefenderType).Name + " " + tacticalCurrentSnapshot.DefenderHpAfter + " canla kaldı.";
                    }
                    else
                    {
                        defMessage = "☠ " + TacticalBattleEngine.GetDefinition(tacticalCurrentSnapshot.DefenderType).Name + " elendi. " + TacticalBattleEngine.GetDefinition(tacticalCurrentSnapshot.AttackerType).Name + " " + tacticalCurrentSnapshot.AttackerHpAfter + " canla kaldı.";
                    }
                    AtlasGraphics.Label(summaryRect, defMessage, summaryStyle);
                }
                else
                {
                    // While the battle goes on, the line predicts the next pairing of the current
                    // front units.
                    TacticalUnitInstance displayAttUnit = tacticalBattleState.Attacker.FrontUnit;
                    TacticalUnitInstance displayDefUnit = tacticalBattleState.Defender.FrontUnit;
                    int displayRules = tacticalBattleState != null ? tacticalBattleState.CombatRulesVersion : 1;
                    string displayNextMessage = TacticalBattleLayout.GetClashPrediction(displayAttUnit, displayDefUnit, displayRules);

                    summaryStyle.normal.textColor = TacticalBattle35Visuals.ColorTextPrimary;
                    AtlasGraphics.Label(summaryRect, "Sıradaki: " + displayNextMessage, summaryStyle);
                }
            }
            else
            {
                // With no clash shown yet, or a held phase without a snapshot, the line shows the
                // expected outcome for the current front units.
                TacticalUnitInstance attUnit = tacticalBattleState.Attacker.FrontUnit;
                TacticalUnitInstance defUnit = tacticalBattleState.Defender.FrontUnit;
                int rules = tacticalBattleState != null ? tacticalBattleState.CombatRulesVersion : 1;
                string predictionText = TacticalBattleLayout.GetClashPrediction(attUnit, defUnit, rules);
                summaryStyle.normal.textColor = TacticalBattle35Visuals.ColorTextPrimary;
                AtlasGraphics.Label(summaryRect, "Beklenen Sonuç: " + predictionText, summaryStyle);
            }
        }
    }
}
