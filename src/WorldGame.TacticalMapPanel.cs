/*
 * Implements the tactical-map side of the match through partial methods of the game's main
 * MonoBehaviour. A saved, unconfirmed engagement is checked against the current map and replayed
 * before the tactical battle screen is restored. A bot's wave attack is simulated at once, and the
 * resulting HP is written back onto the map armies. The remaining methods are immediate-mode GUI
 * code, re-run on every GUI pass: the region side panel for the draft, attack and fortify phases,
 * and the capture-advance modal that picks how many extra troops follow a conquest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BraleMex {
  public partial class WorldGame : MonoBehaviour {

    /// <summary>
    /// Restores a saved map engagement into the live tactical battle presentation. It validates in
    /// order: region ownership and armies, then a full replay. Any failure keeps the save marked
    /// unresolved and shows the save-error modal instead of entering battle.
    /// </summary>
    public void RehydrateTacticalEngagement(TacticalMapEngagement engagement) {
      var state = model?.State;
      // A missing model state, a missing engagement or an already confirmed one returns straight
      // to normal gameplay with nothing to rehydrate.
      if (state == null || engagement == null || engagement.isConfirmed) {
        screenState = ScreenState.Gameplay;
        return;
      }
      int source = engagement.sourceRegion;
      int target = engagement.targetRegion;
      // Both region ids must lie in 1..42. Both regions must still belong to the recorded attacker
      // and defender, and both must have a tactical army. Any mismatch means the save no longer
      // fits the map.
      if (source <= 0 || source > 42 || target <= 0 || target > 42 ||
          state.owners[source] != engagement.attackerPlayer ||
          state.owners[target] != engagement.defenderPlayer ||
          state.tacticalArmies[source] == null || state.tacticalArmies[target] == null) {
        Debug.LogWarning("REHYDRATE_TACTICAL_ENGAGEMENT_INVALID_STATE");
        tacticalMapEngagement = null;
        // On this path the engagement is dropped from the screen, but the save is flagged as
        // unresolved rather than discarded, and screenState is left unchanged.
        unresolvedSave = true;
        modal = "saveError";
        Notify("Kayıtlı çatışma bölge verileriyle uyuşmadı. Kayıt korundu.");
        return;
      }
      BraleMex.TacticalBattle.TacticalBattleState replay;
      try {
        string replayFailureReason;
        // ValidateReplay rebuilds the battle from the stored data and reports whether it agrees.
        // Its out state becomes the live battle state below.
        if (!TacticalMapEngagement.ValidateReplay(engagement, out replay, out replayFailureReason)) {
          Debug.LogWarning("REHYDRATE_TACTICAL_ENGAGEMENT_REPLAY_MISMATCH: " + replayFailureReason);
          tacticalMapEngagement = null;
          unresolvedSave = true;
          modal = "saveError";
          Notify("Kayıtlı savaş verileri tutarsız. Kayıt korundu.");
          return;
        }
      } catch (Exception exception) {
        // A replay that throws is handled the same way as a replay that does not match: flag the
        // save, open the error modal and return.
        Debug.LogWarning("REHYDRATE_TACTICAL_ENGAGEMENT_EXCEPTION: " + exception.Message);
        tacticalMapEngagement = null;
        unresolvedSave = true;
        modal = "saveError";
        Notify("Kayıtlı savaş yeniden kurulurken hata oluştu. Kayıt korundu.");
        return;
      }
      // Past this point validation has passed, so the engagement is installed both on the screen
      // and in the match state. The rosters are rebuilt from the stored waves.
      tacticalMapEngagement = engagement;
      state.activeEngagement = engagement;
      tacticalAttackerRoster = TacticalMapEngagement.BuildRosterFromWave(engagement.attackingWave);
      tacticalDefenderRoster = TacticalMapEngagement.BuildRosterFromWave(engagement.defendingWave);
      tacticalBattleState = replay;
      // Automatic round playback is switched on only when the attacking player is a bot.
      bool attackerIsBot = model != null && model.IsBot(engagement.attackerPlayer);
      tacticalAutoPlay = attackerIsBot;
      tacticalBotPresentationPaused = engagement.isPaused;
      tacticalShowDetailsModal = false;
      // The replayed round count is recorded as the last executed round. This lines the
      // presentation up with rounds that the replay already contains.
      tacticalLastExecutedRound = replay.RoundCount;
      tacticalInitialWaitElapsed = 0f;
      // A resolved engagement opens directly on the result view. An unresolved one resumes in
      // battle view.
      if (engagement.isResolved) {
        tacticalSubState = WorldGame.TacticalBattleSubState.Result;
        tacticalResultTimer = 0f;
        ResetVisualAnimationState(false);
      } else {
        tacticalSubState = WorldGame.TacticalBattleSubState.Battle;
        ResetVisualAnimationState(false);
        // When at least one round was played, the last history entry is used to rebuild the clash
        // snapshot shown on screen. The battle then resumes from the last visible exchange rather
        // than from a blank board.
        if (replay.RoundCount > 0 && replay.History != null && replay.History.Count > 0) {
          var lastLog = replay.History.Last();
          int attRosterIdx = GetUnitRosterIndex(tacticalAttackerRoster.Units, replay.Attacker.Units.FirstOrDefault(u => u.Id == lastLog.AttackerUnitId));
          // When the logged unit cannot be found in the roster, the index falls back to 0 so the
          // snapshot still points at a valid slot.
          if (attRosterIdx < 0) attRosterIdx = 0;
          int defRosterIdx = GetUnitRosterIndex(tacticalDefenderRoster.Units, replay.Defender.Units.FirstOrDefault(u => u.Id == lastLog.DefenderUnitId));
          if (defRosterIdx < 0) defRosterIdx = 0;
          tacticalCurrentSnapshot = new WorldGame.TacticalClashVisualSnapshot {
            RoundNumber = lastLog.RoundNumber,
            AttackerType = lastLog.AttackerType,
            DefenderType = lastLog.DefenderType,
            AttackerRosterIndex = attRosterIdx,
            DefenderRosterIndex = defRosterIdx,
            AttackerHpBefore = lastLog.AttackerHpBefore,
            AttackerHpAfter = lastLog.AttackerHpAfter,
            DefenderHpBefore = lastLog.DefenderHpBefore,
            DefenderHpAfter = lastLog.DefenderHpAfter,
            AttackerDamageDealt = lastLog.AttackerDamageDealt,
            DefenderDamageDealt = lastLog.DefenderDamageDealt,
            AttackerHasAdvantage = lastLog.AttackerHasAdvantage,
            DefenderHasAdvantage = lastLog.DefenderHasAdvantage,
            AttackerRoll = lastLog.AttackerRoll,
            AttackerLuckAdjustment = lastLog.AttackerLuckAdjustment,
            DefenderRoll = lastLog.DefenderRoll,
            DefenderLuckAdjustment = lastLog.DefenderLuckAdjustment,
            Explanation = lastLog.Explanation,
            IsFinalRound = replay.Outcome != BraleMex.TacticalBattle.TacticalBattleOutcome.Ongoing,
            FinalOutcome = replay.Outcome
          };
          // The visual phase is set to holding the result at a fixed elapsed time, so the restored
          // clash is shown as already settled rather than animated from its start.
          tacticalVisualPhase = WorldGame.TacticalClashVisualPhase.HoldingResult;
          tacticalVisualElapsedTime = 1.15f;
          tacticalAutoStepTriggered = false;
        }
      }
      // The presentation coroutine is ensured before the screen switches, so the restored battle
      // has something driving it.
      EnsureTacticalPresentationCoroutine();
      screenState = ScreenState.TacticalBattle;
      Notify("Kayıtlı harita savaşına devam ediyorsun.");
    }

    /// <summary>
    /// Resolves a bot attack between two regions in a single call, with no tactical screen. Up to
    /// six units per side fight, and survivors' HP is copied back onto the map armies. When the
    /// defender is wiped out and attackers survive, they move in and the conquest is run. The
    /// result is saved at the end.
    /// </summary>
    void ExecuteBotWaveAttack(int attackRegion, int defendRegion) {
      var s = model.State;
      // The attacker always leaves one troop behind, and each wave is capped at six. For example,
      // 4 attacking troops give a wave of 3, and 10 give 6. A result below 1 on either side ends
      // the attack with nothing changed.
      int atkCount = Math.Min(6, s.troops[attackRegion] - 1);
      int defCount = Math.Min(6, s.troops[defendRegion]);
      if (atkCount < 1 || defCount < 1) return;

      // Seçilen dalga birlikleri
      var wavAtk = s.tacticalArmies[attackRegion].units.Skip(s.troops[attackRegion] - atkCount).Take(atkCount).Select(u => u.Clone()).ToList();
      // The attacker wave is the last atkCount units. With 10 troops and a wave of 6, it skips 4
      // and takes 6. The defender wave is its first defCount units. Both waves are clones, so the
      // simulation does not touch the map units directly.
      var wavDef = s.tacticalArmies[defendRegion].units.Take(defCount).Select(u => u.Clone()).ToList();

      // Çözümle
      var atkRoster = BuildRosterFromWave(wavAtk);
      var defRoster = BuildRosterFromWave(wavDef);
      // The whole battle is simulated in one call, and the returned state holds each side's final
      // unit HP.
      var battleState = BraleMex.TacticalBattle.TacticalBattleEngine.SimulateAll(atkRoster, defRoster, 100, 1, 0UL);

      // Birlik canlarını haritadaki gerçek TacticalMapUnit nesnelerine geri aktar
      // Saldıran taraf (attacker)
      foreach (var waveUnit in wavAtk) {
        // Units are matched to the simulation by id. If no match is found, the clone keeps
        // its starting HP. A unit at 0 HP or less is removed from the map army; otherwise its HP
        // is written back.
        var simUnit = battleState.Attacker.Units.FirstOrDefault(u => u.Id == waveUnit.id);
        if (simUnit != null) {
          waveUnit.currentHp = simUnit.CurrentHp;
        }
        // Gerçek topraktaki birliği bul ve sil veya canını güncelle
        var tacticalOrg = s.tacticalArmies[attackRegion].units.FirstOrDefault(u => u.id == waveUnit.id);
        // A clone is linked back to its real map unit by id. A unit at 0 HP or below is removed
        // from its region, and a surviving unit takes the simulated HP. Units outside the wave are
        // not touched.
        if (tacticalOrg != null) {
          if (waveUnit.currentHp <= 0) {
            s.tacticalArmies[attackRegion].units.Remove(tacticalOrg);
          } else {
            tacticalOrg.currentHp = waveUnit.currentHp;
          }
        }
      }
      // Savunan taraf (defender)
      foreach (var waveUnit in wavDef) {
        var simUnit = battleState.Defender.Units.FirstOrDefault(u => u.Id == waveUnit.id);
        if (simUnit != null) {
          waveUnit.currentHp = simUnit.CurrentHp;
        }
        // The same write-back is applied to the defending region: dead units are removed and
        // survivors keep their damaged HP.
        var tacticalOrg = s.tacticalArmies[defendRegion].units.FirstOrDefault(u => u.id == waveUnit.id);
        if (tacticalOrg != null) {
          if (waveUnit.currentHp <= 0) {
            s.tacticalArmies[defendRegion].units.Remove(tacticalOrg);
          } else {
            tacticalOrg.currentHp = waveUnit.currentHp;
          }
        }
      }

      // Troop counts are recomputed from the army lists after the removals, so the count and the
      // unit list agree again.
      s.troops[attackRegion] = s.tacticalArmies[attackRegion].units.Count;
      s.troops[defendRegion] = s.tacticalArmies[defendRegion].units.Count;

      // Savunan bölgede hiç birlik kalmadıysa
      if (s.troops[defendRegion] == 0) {
        int survivedAtk = wavAtk.Count(u => u.currentHp > 0);
        if (survivedAtk > 0) {
          // Only survivors from the wave move. The attacker's reserve units outside the wave stay
          // in the source region, matched by id.
          var livingIds = new HashSet<string>(wavAtk.Where(u => u.currentHp > 0).Select(u => u.id));
          var toMove = s.tacticalArmies[attackRegion].units.Where(u => livingIds.Contains(u.id)).ToList();
          foreach (var u in toMove) {
            s.tacticalArmies[attackRegion].units.Remove(u);
            s.tacticalArmies[defendRegion].units.Add(u);
          }
          s.troops[attackRegion] = s.tacticalArmies[attackRegion].units.Count;
          s.troops[defendRegion] = s.tacticalArmies[defendRegion].units.Count;
          // The counts are resynced before ExecuteTacticalConquest runs, so it sees the final
          // troop numbers on both sides.
          ExecuteTacticalConquest(attackRegion, defendRegion);
        }
      }
      Save();
    }

    /// <summary>
    /// Draws the region panel for the current phase. Buttons return true on the GUI pass in which
    /// they are clicked, and that is when the matching action is called. sel and tgt are region
    /// ids, and a value of 0 or less means no region is chosen.
    /// </summary>
    public void DrawTacticalMapSidePanel(MatchState s, int sel, int tgt, Rect area) {
      if (sel <= 0) {
        AtlasGraphics.Label(new Rect(10, 10, 310, 70), "Haritadan kendi rengindeki bir bölgeyi seç.", label);
        AtlasGraphics.Label(new Rect(10, 85, 310, 140), "★ Taktik Birlik Kuralları:\nTaarruz ➔ Topçu ➔ Muhafız ➔ Taarruz (+2 Üstünlük)\n\n1 Takviye = Seçilen türden 1 Birlik.\nSaldırıda 6'ya kadar birlik çarpışır.", small);
        return;
      }
      var R = model.Region(sel);
      AtlasGraphics.Label(new Rect(10, 8, 310, 32), R.name, heading);
      var owner = s.troops[sel] == 0 ? "Savunmasız (0 Birlik)" : $"{Player(s.owners[sel])} · {s.troops[sel]} Birlik";
      AtlasGraphics.Label(new Rect(10, 42, 310, 24), owner, label);

      // The army lookup is bounds-checked against the array. A missing army is shown as zero units
      // of each type.
      var army = s.tacticalArmies != null && sel < s.tacticalArmies.Length ? s.tacticalArmies[sel] : null;
      int tt = army != null ? army.CountType(BraleMex.TacticalBattle.TacticalUnitType.Taarruz) : 0;
      int mm = army != null ? army.CountType(BraleMex.TacticalBattle.TacticalUnitType.Muhafiz) : 0;
      int tc = army != null ? army.CountType(BraleMex.TacticalBattle.TacticalUnitType.Topcu) : 0;
      var armyRect = new Rect(10, 70, 310, 68);
      TacticalBattle35Visuals.DrawPanel(armyRect, false, false);
      AtlasGraphics.Label(new Rect(armyRect.x + 8, armyRect.y + 4, armyRect.width - 16, 20), "Bölge Birlikleri:", small);
      var typeLine = $"⚔ Taarruz: {tt}   🛡 Muhafız: {mm}   💣 Topçu: {tc}";
      var typeStyle = AtlasText(12, true, TextAnchor.MiddleLeft);
      typeStyle.normal.textColor = TacticalBattle35Visuals.ColorGold;
      AtlasGraphics.Label(new Rect(armyRect.x + 8, armyRect.y + 26, armyRect.width - 16, 20), typeLine, typeStyle);
      int wounded = army != null ? army.CountWounded() : 0;
      // The wounded line is shown only when at least one unit in the region has lost HP.
      if (wounded > 0) {
        var healStyle = AtlasText(10, false, TextAnchor.MiddleLeft);
        healStyle.normal.textColor = TacticalBattle35Visuals.ColorDefender;
        AtlasGraphics.Label(new Rect(armyRect.x + 8, armyRect.y + 46, armyRect.width - 16, 18), $"★ {wounded} yaralı birlik mevcut canını koruyor.", healStyle);
      }

      if (s.phase == Phase.Draft) {
        AtlasGraphics.Label(new Rect(10, 146, 310, 22), $"Yerleştirilecek Birlik (Kalan Hak: {s.reserve}):", small);
        string[] typeLabels = { "Taarruz", "Muhafız", "Topçu" };
        var typeValues = new BraleMex.TacticalBattle.TacticalUnitType[]
        {
          BraleMex.TacticalBattle.TacticalUnitType.Taarruz,
          BraleMex.TacticalBattle.TacticalUnitType.Muhafiz,
          BraleMex.TacticalBattle.TacticalUnitType.Topcu
        };
        // Draws three type buttons laid out 104 pixels apart. Clicking one stores the type used by
        // the deploy button, and the stored type gets a star.
        for (int i = 0; i < 3; i++) {
          bool typeSelected = chosenDeployType == typeValues[i];
          var r = new Rect(10 + i * 104, 172, 100, 36);
          string cap = typeSelected ? "★ " + typeLabels[i] : typeLabels[i];
          if (TacticalBattle35Visuals.DrawSecondaryButton(r, cap, true, 11)) {
            chosenDeployType = typeValues[i];
          }
        }
        // Deploying needs the player to own the region, to have reserve left, and to have the
        // region below the model's effective army cap.
        bool canDepl = s.owners[sel] == s.player && s.reserve > 0 && s.troops[sel] < model.EffectiveArmyCap;
        if (TacticalBattle35Visuals.DrawPrimaryButton(new Rect(10, 216, 310, 48), $"1 {chosenDeployType} Yerleştir", canDepl, 14)) {
          DeployTacticalUnit(sel, chosenDeployType);
        }
      } else if (s.phase == Phase.Attack) {
        if (tgt <= 0) {
          AtlasGraphics.Label(new Rect(10, 148, 310, 40), "Saldırmak için komşu bir düşman bölge seç.", label);
        } else {
          var tR = model.Region(tgt);
          var tOwner = s.troops[tgt] == 0 ? "Savunmasız (0 Birlik)" : $"{Player(s.owners[tgt])} · {s.troops[tgt]} Birlik";
          AtlasGraphics.Label(new Rect(10, 146, 310, 24), "Hedef: " + tR.name + " · " + tOwner, label);
          var defArmy = s.tacticalArmies != null && tgt < s.tacticalArmies.Length ? s.tacticalArmies[tgt] : null;
          int tatk = defArmy != null ? defArmy.CountType(BraleMex.TacticalBattle.TacticalUnitType.Taarruz) : 0;
          int tdef = defArmy != null ? defArmy.CountType(BraleMex.TacticalBattle.TacticalUnitType.Muhafiz) : 0;
          int tart = defArmy != null ? defArmy.CountType(BraleMex.TacticalBattle.TacticalUnitType.Topcu) : 0;
          AtlasGraphics.Label(new Rect(10, 172, 310, 20), $"Hedef Birlikleri: ⚔ {tatk}  🛡 {tdef}  💣 {tart}", small);
          var err = model.AttackError(sel, tgt);
          // A target with 0 troops is offered as an occupation without a battle. Both this button
          // and the attack button call StartTacticalMapAttack, and in both cases the model's
          // AttackError decides whether they are enabled.
          if (s.troops[tgt] == 0) {
            AtlasGraphics.Label(new Rect(10, 196, 310, 22), "★ Bölge Savunmasız! Savaşsız işgal edilebilir.", small);
            bool can = err == null;
            if (TacticalBattle35Visuals.DrawPrimaryButton(new Rect(10, 224, 310, 48), "Bölgeyi İşgal Et (Savaşsız)", can, 14)) { StartTacticalMapAttack(sel, tgt); }
          } else {
            // The wave preview uses the same formula as the bot attack: min(6, source troops − 1)
            // against min(6, target troops). For example, 8 against 3 shows 6 vs 3.
            int waveAtk = Math.Min(6, s.troops[sel] - 1);
            int waveDef = Math.Min(6, s.troops[tgt]);
            AtlasGraphics.Label(new Rect(10, 196, 310, 22), $"Dalga: {waveAtk} Saldıran vs {waveDef} Savunan (Rezervler bölgede kalır)", small);
            bool can = err == null;
            if (TacticalBattle35Visuals.DrawPrimaryButton(new Rect(10, 224, 310, 48), "Saldır · Çarpışmaya Geç ⚔", can, 14)) { StartTacticalMapAttack(sel, tgt); }
          }
          if (err != null) AtlasGraphics.Label(new Rect(10, 276, 310, 22), err, small);
        }
      } else if (s.phase == Phase.Fortify) {
        if (tgt <= 0) {
          AtlasGraphics.Label(new Rect(10, 148, 310, 40), "Asker aktarmak için bağlı bir dost bölge seç.", label);
        } else {
          var tR = model.Region(tgt);
          AtlasGraphics.Label(new Rect(10, 146, 310, 24), $"Hedef: {tR.name} · {s.troops[tgt]} Birlik", label);
          // One troop must stay in the source. amount is clamped to 1..max, with a floor of 1: a
          // source holding 1 troop gives max 0, yet amount still shows 1, and FortifyError decides
          // whether the button works.
          int max = Math.Max(0, s.troops[sel] - 1);
          amount = Mathf.Clamp(amount, 1, Math.Max(1, max));
          DrawAmountControls(s, max);
          var fErr = model.FortifyError(sel, tgt);
          bool fCan = fErr == null;
          if (TacticalBattle35Visuals.DrawPrimaryButton(new Rect(10, 250, 310, 48), $"{amount} Birlik Aktar", fCan, 14)) { FortifyTactical(sel, tgt, amount); }
          if (fErr != null) AtlasGraphics.Label(new Rect(10, 302, 310, 22), fErr, small);
        }
      }
      // Clearing both selected and target returns the panel to the first-step prompt on the next
      // pass.
      if (Button(new Rect(10, 340, 310, 44), "Başka Kaynak Seç", true)) { selected = target = -1; }
    }
    /// <summary>
    /// Opens the capture advance modal when the current player owns the pending advance.
    /// </summary>
    public void OpenCaptureAdvance() {
      if (!OwnsCaptureAdvance) return;
      // The extra amount resets to zero only when the modal is not already open. Calling this
      // again while it is shown keeps the player's current choice.
      if (modal != "advance") advanceAmount = 0;
      previousModal = "";
      modal = "advance";
    }

    /// <summary>
    /// Draws the fallback capture-advance modal, used when atlas graphics are not available. The
    /// amount is re-clamped to the model's maximum on every pass. Each control changes
    /// advanceAmount, and confirming hands it to CompleteCaptureAdvance.
    /// </summary>
    void DrawCaptureAdvance() {
      if (AtlasGraphics.Available) { DrawAtlasCaptureAdvance(); return; }
      var s = model?.State;
      // An advanceSource of 0 means no advance is waiting, so only an info line is drawn.
      if (s == null || s.advanceSource == 0) {
        AtlasGraphics.Label(new Rect(28, 110, 744, 200), "Son fetih için ek asker aktarımı kalmadı.", v1Body ?? label);
        return;
      }
      int source = s.advanceSource;
      int target = s.advanceTarget;
      int max = model.AdvanceMaximum;
      advanceAmount = Mathf.Clamp(advanceAmount, 0, max);
      // In an online match with a move awaiting the server, the button and footer texts switch to
      // waiting messages.
      bool pending = isOnlineMatch && HasPendingOnlineMove;

      // Route title
      int advRouteFs = GameplayLayout.EnsureMinPhysicalFontSize(20, GameplayLayout.CurrentScale, 16f);
      GUIStyle routeStyle = new GUIStyle(v1Heading ?? heading) { fontSize = advRouteFs, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
      routeStyle.normal.textColor = new Color32(245, 238, 219, 255);
      AtlasGraphics.Label(BattleLayout.GetAdvanceRouteRect(), $"{model.Region(source).name} → {model.Region(target).name}", routeStyle);

      // Source territory card
      Rect sourceCard = BattleLayout.GetAdvanceSourceCardRect();
      Fill(sourceCard, BattleLayout.AttackerCardBg);
      DrawRectOutline(sourceCard, BattleLayout.BannerBorder, 1.2f);
      int advSrcFs = GameplayLayout.EnsureMinPhysicalFontSize(12, GameplayLayout.CurrentScale, 13f);
      GUIStyle sourceLabel = new GUIStyle(v1Heading ?? heading) { fontSize = advSrcFs, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
      sourceLabel.normal.textColor = BattleLayout.BannerBorder;
      AtlasGraphics.Label(BattleLayout.GetAdvanceSourceLabelRect(), "KAYNAK · " + model.Region(source).name.ToUpper(), sourceLabel);
      GUIStyle sourceTroops = new GUIStyle(v1Heading ?? heading) { fontSize = 28, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
      sourceTroops.normal.textColor = new Color32(245, 238, 219, 255);
      AtlasGraphics.Label(BattleLayout.GetAdvanceSourceTroopsRect(), $"{s.troops[source]} asker", sourceTroops);

      // Conquered target card
      Rect targetCard = BattleLayout.GetAdvanceTargetCardRect();
      Fill(targetCard, BattleLayout.AttackerCardBg);
      DrawRectOutline(targetCard, BattleLayout.BannerBorder, 1.2f);
      AtlasGraphics.Label(BattleLayout.GetAdvanceTargetLabelRect(), "FETHEDİLEN BÖLGE · " + model.Region(target).name.ToUpper(), sourceLabel);
      AtlasGraphics.Label(BattleLayout.GetAdvanceTargetTroopsRect(), $"{s.troops[target]} asker", sourceTroops);

      // Moved info
      int advInfoFs = GameplayLayout.EnsureMinPhysicalFontSize(17, GameplayLayout.CurrentScale, 14f);
      GUIStyle infoStyle = new GUIStyle(v1Body ?? label) { fontSize = advInfoFs, alignment = TextAnchor.MiddleLeft };
      infoStyle.normal.textColor = new Color32(182, 203, 208, 255);
      // Shows the troops already moved in by the battle when the current battle targets this
      // region. Otherwise it uses the target's current troop count.
      int movedNow = battle != null && battle.target == target ? battle.moved : s.troops[target];
      AtlasGraphics.Label(BattleLayout.GetAdvanceInfoRect(), $"Bölgeye {movedNow} asker geçti. Kaç ek asker göndermek istersin?", infoStyle);

      // Triple button row: − ... + Tümünü geçir / Sıfırla
      bool canChange = CanSubmitCaptureAdvance;
      bool canDown = canChange && advanceAmount > 0;
      bool canUp = canChange && advanceAmount < max;
      var activeSmall = v1BtnDark ?? button;
      var inactiveSmall = v1BtnDisabled ?? button;
      if (V1Button(BattleLayout.GetAdvanceMinusRect(), "−", canDown ? activeSmall : inactiveSmall, canDown)) advanceAmount = Math.Max(0, advanceAmount - 1);
      Rect amountBox = BattleLayout.GetAdvanceAmountBoxRect();
      Fill(amountBox, new Color32(23, 58, 64, 255));
      DrawRectOutline(amountBox, BattleLayout.BannerBorder, 1.2f);
      GUIStyle amountStyle = new GUIStyle(v1Heading ?? heading) { alignment = TextAnchor.MiddleCenter, fontSize = 24, fontStyle = FontStyle.Bold };
      amountStyle.normal.textColor = new Color32(245, 238, 219, 255);
      AtlasGraphics.Label(amountBox, $"Ek: +{advanceAmount}", amountStyle);
      if (V1Button(BattleLayout.GetAdvancePlusRect(), "+", canUp ? activeSmall : inactiveSmall, canUp)) advanceAmount = Math.Min(max, advanceAmount + 1);
      bool canSendAllTop = canChange && advanceAmount < max;
      if (V1Button(BattleLayout.GetAdvanceAllRect(), "Tümünü geçir", canSendAllTop ? activeSmall : inactiveSmall, canSendAllTop)) advanceAmount = max;
      bool canResetTop = canChange && advanceAmount > 0;
      if (V1Button(BattleLayout.GetAdvanceResetRect(), "Sıfırla", canResetTop ? activeSmall : inactiveSmall, canResetTop)) advanceAmount = 0;

      // Slider (shows 0..max, current amount)
      Rect sRect = BattleLayout.GetAdvanceSliderRect();
      // When changes are allowed and max is above 0, the slider drives the amount: its float value
      // is rounded and re-clamped. Otherwise it is drawn only for display, with a range of at
      // least 0..1, and its return value is ignored.
      if (max > 0 && canChange) {
        advanceAmount = Mathf.RoundToInt(GUI.HorizontalSlider(sRect, advanceAmount, 0f, max));
        advanceAmount = Mathf.Clamp(advanceAmount, 0, max);
      } else GUI.HorizontalSlider(sRect, advanceAmount, 0f, Mathf.Max(1, max));

      // Post-move preview box
      Rect previewBox = BattleLayout.GetAdvancePreviewBoxRect();
      Fill(previewBox, BattleLayout.TroopBoxBg);
      DrawRectOutline(previewBox, BattleLayout.TroopBoxBorder, 1.2f);
      int advPrevHdr = GameplayLayout.EnsureMinPhysicalFontSize(13, GameplayLayout.CurrentScale, 13f);
      GUIStyle previewHeader = new GUIStyle(v1Heading ?? heading) { fontSize = advPrevHdr, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
      previewHeader.normal.textColor = BattleLayout.BannerBorder;
      AtlasGraphics.Label(BattleLayout.GetAdvancePreviewHeaderRect(), "Aktarım sonrası", previewHeader);
      GUIStyle previewNumbers = new GUIStyle(v1Heading ?? heading) { fontSize = 21, alignment = TextAnchor.MiddleLeft };
      previewNumbers.normal.textColor = new Color32(245, 238, 219, 255);
      // The preview shows both regions as they would be after the move: the source loses
      // advanceAmount troops and the target gains them. For example, a source with 7 and a target
      // with 3 and +2 shows 7 → 5 and 3 → 5.
      string previewSource = model.Region(source).name + ": " + s.troops[source] + " → " + (s.troops[source] - advanceAmount);
      string previewTarget = model.Region(target).name + ": " + s.troops[target] + " → " + (s.troops[target] + advanceAmount);
      AtlasGraphics.Label(BattleLayout.GetAdvancePreviewSourceRect(), previewSource, previewNumbers);
      AtlasGraphics.Label(BattleLayout.GetAdvancePreviewTargetRect(), previewTarget, previewNumbers);

      // Primary confirm button
      bool primaryEnabled = canChange;
      // The label reflects the state: a waiting text while the server confirms, the amount when it
      // is above zero, and a continue-as-is text at zero.
      string primaryText = pending ? "Onay bekleniyor…" : (advanceAmount > 0 ? $"{advanceAmount} EK ASKER AKTAR" : "BU DAĞILIMLA DEVAM ET");
      if (V1Button(BattleLayout.GetAdvancePrimaryButtonRect(), primaryText, primaryEnabled ? (v1BtnCoral ?? button) : (v1BtnDisabled ?? button), primaryEnabled)) CompleteCaptureAdvance(advanceAmount);

      // Secondary skip button (shown only when extra troops are selected)
      if (advanceAmount > 0 && canChange) {
        int advSkipFs = GameplayLayout.EnsureMinPhysicalFontSize(16, GameplayLayout.CurrentScale, 14f);
        GUIStyle secStyle = new GUIStyle(v1Heading ?? heading) { fontSize = advSkipFs, alignment = TextAnchor.MiddleCenter };
        secStyle.normal.textColor = BattleLayout.BannerBorder;
        if (AtlasGraphics.Button(BattleLayout.GetAdvanceSecondaryButtonRect(), "EK ASKER TAŞIMADAN DEVAM ET", secStyle)) CompleteCaptureAdvance(0);
      }

      // Footer note
      int advFootFs = GameplayLayout.EnsureMinPhysicalFontSize(13, GameplayLayout.CurrentScale, 13f);
      GUIStyle footer = new GUIStyle(v1Small ?? small) { fontSize = advFootFs, alignment = TextAnchor.MiddleLeft };
      footer.normal.textColor = new Color32(182, 203, 208, 255);
      string advNote = pending ? "Hamle sunucuda onaylanıyor… Lütfen bekleyin." : "Kaynakta en az 1 asker kalır. Tur sonu takviye hakkın korunur.";
      AtlasGraphics.Label(BattleLayout.GetAdvanceFooterNoteRect(), advNote, footer);

      // Keyboard confirm
      if (canChange && Event.current.type == EventType.KeyDown && (Event.current.keyCode == KeyCode.Return || Event.current.keyCode == KeyCode.KeypadEnter)) {
        Event.current.Use(); CompleteCaptureAdvance(advanceAmount);
      }
    }
  }
}
