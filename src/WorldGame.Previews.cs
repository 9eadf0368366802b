/*
 * Starts single attacks and draws the battle screens: the attack forecast, dice, party cards and
 * the skill timing meter. StartBattle checks the attack with model.AttackError and then takes one
 * path. Tactical matches go to StartTacticalMapAttack, and online matches send an Attack command
 * without rolling locally. Skill-dice matches enter PreRoll with no result yet, and every other
 * match resolves at once through model.Attack and sets the reveal timers. PreviewForecast and
 * PreviewBattle replace model with one driven by a queue of scripted rolls and set up a 10 versus
 * 2 standoff between regions 27 and 22. The Draw methods run on each GUI pass and read shared
 * fields such as model, selected, target, modal and preferences.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;

namespace BraleMex;

public partial class WorldGame : MonoBehaviour
{
/// <summary>
/// a is the attacking region and b the target region. If there is no model or AttackError returns a
/// message, the call does nothing, so callers get no feedback from here.
/// </summary>
private void StartBattle(int a, int b)
{
    if (model == null || model.AttackError(a, b) != null)
    {
        return;
    }

    if (model.State != null && model.State.isTacticalBirlikMatch)
    {
        StartTacticalMapAttack(a, b);
        return;
    }

    // The online path clears any old battle and stores source and target before sending the Attack
    // command, so the screen knows which regions the later result belongs to.
    if (isOnlineMatch && BraleMex.Online.OnlineManager.Instance != null)
    {
        battle = null;
        battleSource = a;
        battleTarget = b;
        SendOnlineMove(BraleMex.Online.CommandType.Attack, a, b, 0, null);
        return;
    }

    battleSource = a;
    battleTarget = b;
    // The attacker must leave one troop behind, so it gets at most 3 dice, and the defender gets
    // at most 2. For example, 10 versus 2 gives 3 and 2 dice, while 2 versus 1 gives 1 and 1.
    chosenAttackDice = Math.Min(3, model.State.troops[a] - 1);
    chosenDefenseDice = Math.Min(2, model.State.troops[b]);
    
    // Skill Dice Timing state reset
    attackerSkillSuccess = false;
    defenderSkillSuccess = false;
    activeCombatCard = CombatCardType.None;
    attackerBonusEarnedLast = 0;
    defenderBonusEarnedLast = 0;
    timingMeterValue = 0.5f; // Default marker
    timingStartTime = Time.unscaledTime;
    isTimingCharging = false;
    timingMeterStopped = false;
    // The timing state is reset on every attack before the branch below, so a PreRoll never
    // inherits a meter or bonus from an earlier fight. The 15 second timeout uses unscaled time,
    // so it keeps running when Time.timeScale is changed.
    battleTimeoutAt = Time.unscaledTime + 15f;

    if (model.State.allowSkillDice)
    {
        // Transition to PreRoll state (Skill Dice Timing)
        battleFlow = BattleFlowState.PreRoll;
        // PreRoll returns before model.Attack, so no dice have been rolled and battle stays null
        // until the timing step resolves the attack elsewhere.
        battle = null;
        // previousModal is only overwritten when a different, non-empty modal was open, so
        // reopening the battle modal never stores "battle" as the screen to return to.
        if (modal != "" && modal != "battle")
        {
            previousModal = modal;
        }
        modal = "battle";
        return;
    }

    // battle is assigned inside the lambda and only read when Action reports success. If Action
    // returns false, no cue, trail or modal change happens.
    if (Action(() => battle = model.Attack(a, b)))
    {
        PlayCue(GameCue.Dice);
        RecordAttackTrail(battle);
        if (battle.captured)
        {
            TriggerConquestBanner(b, battle.attacker, battle.moved);
            ShowFeedback(a, b, battle.moved, battle.attacker, battle.defender, FeedbackKind.Conquest, true);
        }
        // With reduced motion the result shows at once; otherwise it waits 1.2 s. It then stays up
        // 3.5 s, so a roll at t=100 reveals at 101.2 and shows until 104.7.
        float revealDelay = preferences != null && preferences.reducedMotion ? 0 : 1.2f;
        battleRevealAt = Time.unscaledTime + revealDelay;
        battleResultUntil = battleRevealAt + 3.5f;
        battleFlow = BattleFlowState.Rolling;
        if (modal != "" && modal != "battle")
        {
            previousModal = modal;
        }

        modal = "battle";
    }
}
 /// <summary>
 /// Builds a fixed developer scenario for the forecast modal, with region 27 owned by player 0
 /// holding 10 troops and region 22 owned by player 1 holding 2.
 /// </summary>
 public void PreviewForecast() {
  // Use scripted rolls so the preview is reproducible.
  Queue<int> rolls = new();
  // The roll function ignores its argument and returns queued values in order, then 0 once the
  // queue is empty.
  model = new(map, n => rolls.Count > 0 ? rolls.Dequeue() : 0);
  model.NewMatch();
  model.State.phase = Phase.Attack;
  model.State.reserve = 0;
  model.State.owners[27] = 0;
  model.State.owners[22] = 1;
  model.State.troops[27] = 10;
  model.State.troops[22] = 2;
  model.State.history.Clear();
  model.Record("Geliştirici örneği: saldırı öncesi 10 / 2 asker.");
  // The rolls are queued only after NewMatch and the setup, so any draws made during setup get 0
  // and the scripted values are left for the attack.
  foreach (int d in new[] { 5, 3, 1, 5, 2 }) rolls.Enqueue(d);
  selected = 27; target = 22; modal = "forecast";
 }

/// <summary>
/// When the attack is not allowed, only the error text is drawn and the buttons are skipped.
/// </summary>
void DrawForecast() {
  string? error = model.AttackError(selected, target);
  if (error != null) { AtlasGraphics.Label(new Rect(28, 110, 744, 300), error, label); return; }
  AttackForecast f = model.Forecast(selected, target); MatchState m = model.State;
  AtlasGraphics.Label(new Rect(28, 100, 744, 60), model.Region(selected).name + " → " + model.Region(target).name, heading);
  Fill(new Rect(28, 170, 744, 111), new Color32(11, 40, 52, 255));
  AtlasGraphics.Label(new Rect(42, 180, 350, 98),
    "Sende: " + m.troops[selected] + " asker\n"
    + (m.troops[selected] - 1) + " saldırabilir · 1 asker kalır\n"
    + f.attackDice + " saldırı zarı", label);
  AtlasGraphics.Label(new Rect(420, 180, 338, 98),
    "Rakipte: " + m.troops[target] + " asker\n" + f.defenseDice + " savunma zarı", label);
  AtlasGraphics.Label(new Rect(28, 289, 744, 49), "Yalnız bir sonraki zar atışının olasılıklarıdır.\nBölgenin tamamını fethetme olasılığı değildir.", small);
  // Each outcome row sits 45 px below the previous one, starting at y=342, so three outcomes land
  // at 342, 387 and 432. Probabilities are formatted with the tr-TR culture, which uses a decimal
  // comma, so 0.4537 prints as "%45,4".
  for (int i = 0; i < f.outcomes.Count; i++) { ForecastOutcome o = f.outcomes[i]; float y = 342 + i * 45;
   Fill(new Rect(28, y, 744, 40), new Color32(14, 46, 58, 255));
   AtlasGraphics.Label(new Rect(42, y + 4, 505, 32), "Sen −" + o.attackLoss + " asker  ·  Rakip −" + o.defenseLoss + " asker", label);
   AtlasGraphics.Label(new Rect(605, y + 4, 150, 32), "%" + (f.Probability(o) * 100).ToString("0.0", CultureInfo.GetCultureInfo("tr-TR")), label);
  }
  AtlasGraphics.Label(new Rect(28, 479, 744, 29), "Eşitlikte savunma kazanır. Seri en çok 5 atış yapar; kuvvet üstünlüğü azalırsa erken durur.", small);
  if (Button(new Rect(28, 510, 362, 45), "Bir kez zar at", true)) StartBattle(selected, target);
  // The series button is enabled only when the attacker has at least two more troops than the
  // defender. For example, 10 versus 2 allows it, but 4 versus 3 does not.
  if (Button(new Rect(410, 510, 362, 45), "Seri: en çok 5 atış", m.troops[selected] >= m.troops[target] + 2)) StartSeriesBattle(selected, target);
 }
 /// <summary>
 /// Uses the same 10 versus 2 setup as PreviewForecast, but queues nine rolls and calls StartBattle
 /// right away, so the battle modal opens directly.
 /// </summary>
 public void PreviewBattle() {
  Queue<int> rolls = new();
  model = new(map, n => rolls.Count > 0 ? rolls.Dequeue() : 0);
  model.NewMatch(); model.State.phase = Phase.Attack; model.State.reserve = 0;
  model.State.owners[27] = 0; model.State.owners[22] = 1;
  model.State.troops[27] = 10; model.State.troops[22] = 2;
  foreach (int d in new[] { 5, 3, 1, 5, 2, 5, 3, 1, 0 }) rolls.Enqueue(d);
  selected = 27; target = 22; StartBattle(27, 22);
 }
/// <summary>
/// Legacy overload: an x below 200 is treated as the attacker side. The -1 arguments select the
/// BattleLayout die rectangles.
/// </summary>
void DrawDice(int[]? values, float x, int player, bool rolling) {
  DrawDice(values, x < 200f, player, rolling, customY: -1f, customSize: -1f);
}
void DrawDice(int[]? values, bool isAttacker, int player, bool rolling, float customY = -1f, float customSize = -1f) {
  if (values == null) return;
  for (int i = 0; i < values.Length; i++) {
   Rect rect;
   // A non-negative customY places dice in a left-aligned row starting at 52 or 434, each size+12
   // apart. With the default 48 px size, the dice sit at x 52, 112 and 172.
   if (customY >= 0f) {
    float dSize = customSize > 0 ? customSize : 48f;
    float startX = isAttacker ? 52f : 434f;
    float gap = dSize + 12f;
    rect = new Rect(startX + i * gap, customY, dSize, dSize);
   } else {
    rect = isAttacker ? BattleLayout.GetAttackerDieRect(i) : BattleLayout.GetDefenderDieRect(i);
   }
   // While rolling, each die bobs up to 3 px on a sine wave, with a per-index phase offset so the
   // dice don't move in step.
   if (rolling && preferences != null && !preferences.reducedMotion) {
    rect.y += Mathf.Sin(Time.unscaledTime * 35 + i) * 3;
   }

   var dieBg = isAttacker ? BattleLayout.AttackerDieBg : BattleLayout.DefenderDieBg;
   Fill(rect, dieBg);
   DrawRectOutline(rect, BattleLayout.DieBorder, 1.5f);

   // While rolling, the shown face cycles 18 times a second, offset by 2 per die. The clamp keeps
   // out-of-range values in 1..6, for example 0 becomes 1, so face-1 is always a valid image
   // index.
   int face = rolling ? (Mathf.FloorToInt(Time.unscaledTime * 18) + i * 2) % 6 + 1 : values[i];
   face = Mathf.Clamp(face, 1, 6);

   // Uses the atlas die if there is one, otherwise the diceImages entry. If that entry is missing,
   // the face number is drawn as text.
   if (diceImages != null && face - 1 < diceImages.Length && diceImages[face - 1] != null) {
    GUI.DrawTexture(new Rect(rect.x + 4, rect.y + 4, rect.width - 8, rect.height - 8),
                    AtlasGraphics.Die(face, isAttacker) ?? diceImages[face - 1], ScaleMode.ScaleToFit);
   } else {
    GUIStyle ds = new GUIStyle(v1Heading ?? heading) { alignment = TextAnchor.MiddleCenter, fontSize = 24, fontStyle = FontStyle.Bold };
    ds.normal.textColor = Color.white;
    AtlasGraphics.Label(rect, face.ToString(), ds);
   }
  }
 }
 
 /// <summary>
 /// face is the final value and baseFace the rolled value before any skill bonus. While rolling,
 /// the shown face depends on rect.x, so dice at different positions show different faces.
 /// </summary>
 void DrawLargeDie(Rect rect, int face, bool isAttacker, bool isRolling, bool hasBonus, int baseFace, int bonusAmount = 0) {
  Rect shadowRect = new Rect(rect.x + 3, rect.y + 4, rect.width, rect.height);
  Fill(shadowRect, new Color(0, 0, 0, 0.45f));

  Color32 dieBg = isAttacker ? BattleLayout.AttackerDieBg : BattleLayout.DefenderDieBg;
  Fill(rect, dieBg);
  DrawRectOutline(rect, hasBonus ? BattleLayout.SkillBonusGold : BattleLayout.DieBorder, hasBonus ? 2.5f : 1.2f);

  int displayFace = isRolling ? ((int)(Time.unscaledTime * 14f + rect.x * 0.1f) % 6) + 1 : face;

  GUIStyle baseStyle = new GUIStyle(v1Heading ?? heading) {
   fontSize = 38,
   fontStyle = FontStyle.Bold,
   alignment = TextAnchor.MiddleCenter
  };
  baseStyle.normal.textColor = hasBonus ? BattleLayout.SkillBonusGold : Color.white;

  Texture2D? dieTexture = AtlasGraphics.Die(displayFace, isAttacker);
  if (dieTexture != null) {
   GUI.DrawTexture(rect, dieTexture, ScaleMode.ScaleToFit);
  } else {
   AtlasGraphics.Label(rect, displayFace.ToString(), baseStyle);
  }

  if (hasBonus && !isRolling) {
   // The badge shows bonusAmount when it is positive, otherwise face-baseFace with a minimum of 1.
   // Base 4 with face 6 gives "+2" and "4 + 2 = 6", while base 6 with face 6 gives "6 (Tavan)".
   int b = bonusAmount > 0 ? bonusAmount : Math.Max(1, face - baseFace);
   Rect badgeRect = new Rect(rect.x + rect.width - 28f, rect.y - 7f, 34f, 22f);
   Fill(badgeRect, BattleLayout.SkillBonusGold);
   DrawRectOutline(badgeRect, Color.black, 1.0f);

   GUIStyle badgeLabelStyle = new GUIStyle(v1Heading ?? heading) {
    fontSize = 13,
    fontStyle = FontStyle.Bold,
    alignment = TextAnchor.MiddleCenter
   };
   badgeLabelStyle.normal.textColor = Color.black;
   AtlasGraphics.Label(badgeRect, "+" + b, badgeLabelStyle);

   Rect caption = new Rect(rect.x - 10f, rect.y + rect.height + 2f, rect.width + 20f, 18f);
   GUIStyle captionStyle = new GUIStyle(v1Small ?? small) {
    fontSize = 12,
    alignment = TextAnchor.MiddleCenter
   };
   captionStyle.normal.textColor = BattleLayout.SkillBonusGold;
   string bonusText = (baseFace == 6 && face == 6) ? "6 (Tavan)" : $"{baseFace} + {b} = {face}";
   AtlasGraphics.Label(caption, bonusText, captionStyle);
  }
 }

 void DrawBattlePartyCard(Rect cardRect, bool isAttacker, int playerIndex, string playerName, string teamName, string regionName, int troopsCount, string lossText) {
  // Below 0.75 scale with the atlas available, a compact card replaces this layout and teamName is
  // not shown.
  if (AtlasGraphics.Available && GameplayLayout.CurrentScale < 0.75f) {
   DrawAtlasCompactBattleParty(cardRect, isAttacker, playerIndex, playerName, regionName, troopsCount, lossText);
   return;
  }
  Color32 cardBg = isAttacker ? BattleLayout.OceanWarmCardBg : BattleLayout.OceanCoolCardBg;
  Color32 cardBorder = isAttacker ? BattleLayout.AttackerCardBorder : BattleLayout.DefenderCardBorder;
  Fill(cardRect, cardBg);
  DrawRectOutline(cardRect, cardBorder, 1.2f);

  // Tactical accent (no numbered seat/crown marks).
  Rect flagRect = new Rect(cardRect.x + 14f, cardRect.y + 10f, 16f, 16f);
  Fill(flagRect, PlayerColor(playerIndex));
  DrawRectOutline(flagRect, Color.white, 1.0f);

  int titleFs = GameplayLayout.EnsureMinPhysicalFontSize(13, GameplayLayout.CurrentScale, 13f);
  GUIStyle titleStyle = new GUIStyle(v1Heading ?? heading) {
   fontSize = titleFs,
   fontStyle = FontStyle.Bold,
   alignment = TextAnchor.MiddleLeft,
   clipping = TextClipping.Overflow
  };
  titleStyle.normal.textColor = isAttacker ? new Color32(228, 160, 139, 255) : new Color32(145, 201, 220, 255);
  string tacticalRole = isAttacker ? "SALDIRAN · P" : "SAVUNAN · P";
  string teamLabel = string.IsNullOrEmpty(teamName) ? "" : " · " + teamName;
  // playerIndex is zero-based, so index 0 is labelled P1. The team suffix is left out when
  // teamName is null or empty.
  AtlasGraphics.Label(new Rect(cardRect.x + 36f, cardRect.y + 6f, cardRect.width - 48f, 22f), tacticalRole + (playerIndex + 1) + teamLabel, titleStyle);

  GUIStyle nameStyle = new GUIStyle(v1Heading ?? heading) {
   fontSize = 14,
   fontStyle = FontStyle.Bold,
   alignment = TextAnchor.MiddleLeft,
   clipping = TextClipping.Overflow
  };
  nameStyle.normal.textColor = Color.white;
  AtlasGraphics.Label(new Rect(cardRect.x + 14f, cardRect.y + 28f, cardRect.width - 28f, 24f), playerName, nameStyle);

  int regFs = GameplayLayout.EnsureMinPhysicalFontSize(14, GameplayLayout.CurrentScale, 13f);
  GUIStyle regionStyle = new GUIStyle(v1Heading ?? heading) {
   fontSize = regFs,
   fontStyle = FontStyle.Bold,
   alignment = TextAnchor.MiddleLeft,
   clipping = TextClipping.Overflow
  };
  regionStyle.normal.textColor = new Color32(245, 238, 219, 255);
  AtlasGraphics.Label(new Rect(cardRect.x + 14f, cardRect.y + 50f, cardRect.width - 28f, 24f), $"{regionName} ({troopsCount} asker)", regionStyle);

  int bodyFs = GameplayLayout.EnsureMinPhysicalFontSize(12, GameplayLayout.CurrentScale, 12f);
  GUIStyle bodyStyle = new GUIStyle(v1Body ?? label) {
   fontSize = bodyFs,
   alignment = TextAnchor.MiddleLeft,
   clipping = TextClipping.Overflow
  };
  bodyStyle.normal.textColor = isAttacker ? new Color32(229, 166, 139, 255) : new Color32(182, 203, 208, 255);
  AtlasGraphics.Label(new Rect(cardRect.x + 14f, cardRect.y + 72f, cardRect.width - 28f, 22f), lossText, bodyStyle);
 }

 /// <summary>
 /// Draws three zones centred on 0.5, widest first, so each narrower zone paints over the middle of
 /// the previous one. evaluatedBonus comes from the clamped needle position.
 /// </summary>
 void DrawTimingMeter(Rect skillArea, string titleText, int remainSec, float meterValue, float zoneMultiplier, out int evaluatedBonus) {
  GUIStyle titleStyle = new GUIStyle(v1Small ?? small) {
   fontSize = 13,
   alignment = TextAnchor.MiddleLeft,
   clipping = TextClipping.Overflow
  };
  titleStyle.normal.textColor = BattleLayout.GoldText;
  AtlasGraphics.Label(new Rect(skillArea.x, skillArea.y, skillArea.width, 22f), $"{titleText} · {remainSec}s Zaman Aşımı", titleStyle);

  // Draw Meter Box
  Rect meterBox = new Rect(skillArea.x, skillArea.y + 20f, skillArea.width, 26f);
  Fill(meterBox, new Color32(11, 41, 51, 255));
  DrawRectOutline(meterBox, BattleLayout.OceanBoxBorder, 1.2f);

  // Fetch proportional scaled bound multipliers
  CombatSkillConfig.GetHalfWidths(zoneMultiplier, out float mulFull, out float mulNear, out float mulGood);

  // Zone 3: Deneme (+1)
  float mulGoodW = meterBox.width * (2.0f * mulGood);
  // The zone spans 0.5±mulGood of the width. With a 400 px meter and mulGood 0.25, it starts 100
  // px in and is 200 px wide.
  Rect z3 = new Rect(meterBox.x + meterBox.width * (0.5f - mulGood), meterBox.y, mulGoodW, meterBox.height);
  Fill(z3, new Color32(26, 92, 70, 255));
  DrawRectOutline(z3, new Color32(39, 174, 96, 200), 1.0f);

  // Zone 2: İyi (+2)
  float mulNearW = meterBox.width * (2.0f * mulNear);
  Rect z2 = new Rect(meterBox.x + meterBox.width * (0.5f - mulNear), meterBox.y, mulNearW, meterBox.height);
  Fill(z2, new Color32(41, 128, 185, 255));
  DrawRectOutline(z2, new Color32(52, 152, 219, 255), 1.0f);

  // Zone 1: Mükemmel (+3)
  float mulFullW = meterBox.width * (2.0f * mulFull);
  Rect z1 = new Rect(meterBox.x + meterBox.width * (0.5f - mulFull), meterBox.y, mulFullW, meterBox.height);
  Fill(z1, new Color32(241, 196, 15, 255));
  DrawRectOutline(z1, Color.white, 1.2f);

  // Zone labels
  GUIStyle m3Style = new GUIStyle(v1Small ?? small) {
   fontSize = 11,
   fontStyle = FontStyle.Bold,
   alignment = TextAnchor.MiddleCenter
  };
  m3Style.normal.textColor = Color.black;
  AtlasGraphics.Label(new Rect(z1.x - 10f, z1.y, z1.width + 20f, z1.height), "+3", m3Style);

  GUIStyle m2Style = new GUIStyle(v1Small ?? small) {
   fontSize = 10,
   fontStyle = FontStyle.Bold,
   alignment = TextAnchor.MiddleCenter
  };
  m2Style.normal.textColor = Color.white;
  // The +2 labels go in the two bands between the +3 zone and the edge of the +2 zone, and are
  // drawn only when each band is wider than 12 px, so narrow bands stay unlabelled. The +1 labels
  // follow the same rule.
  float singleMul2Width = meterBox.width * (mulNear - mulFull);
  if (singleMul2Width > 12f) {
   AtlasGraphics.Label(new Rect(z2.x, z2.y, singleMul2Width, z2.height), "+2", m2Style);
   AtlasGraphics.Label(new Rect(z1.x + z1.width, z2.y, singleMul2Width, z2.height), "+2", m2Style);
  }

  float singleMul1Width = meterBox.width * (mulGood - mulNear);
  if (singleMul1Width > 12f) {
   AtlasGraphics.Label(new Rect(z3.x, z3.y, singleMul1Width, z3.height), "+1", m2Style);
   AtlasGraphics.Label(new Rect(z2.x + z2.width, z3.y, singleMul1Width, z3.height), "+1", m2Style);
  }

  GUIStyle zStyle = new GUIStyle(v1Small ?? small) {
   fontSize = 10,
   alignment = TextAnchor.MiddleCenter
  };
  zStyle.normal.textColor = new Color32(142, 167, 174, 255);
  AtlasGraphics.Label(new Rect(meterBox.x + 8, meterBox.y, 30, meterBox.height), "0", zStyle);
  AtlasGraphics.Label(new Rect(meterBox.x + meterBox.width - 38, meterBox.y, 30, meterBox.height), "0", zStyle);

  // Indicator Needle
  float linearPos = Mathf.Clamp01(meterValue);
  // The 8 px needle is centred on the clamped position and extends 4 px above and below the box. A
  // value of 0.5 puts it in the centre of the +3 zone.
  Rect needle = new Rect(meterBox.x + meterBox.width * linearPos - 4f, meterBox.y - 4f, 8f, 34f);
  Fill(needle, BattleLayout.NeedleColor);
  DrawRectOutline(needle, Color.black, 1.2f);

  // Evaluate bonus from the needle position
  evaluatedBonus = CombatSkillConfig.EvaluateBonus(linearPos, zoneMultiplier);
  // Uyumluluk: v1.2 maclari Skill Dice Timing olmadan (en cok +1) cozulur —
  // yeni devam eden v1.2 maclarinda eski +2/+3 gonderimleri yerlestirilmez (Rules/Scope).
  if (model != null && model.State != null && model.State.version < 8 && evaluatedBonus > 1) evaluatedBonus = 1;
 }
}
