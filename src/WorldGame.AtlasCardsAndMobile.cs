/*
 * Draws the card-trading modal, the map overlay for an attack between two regions, and the mobile
 * layouts of the main menu and the gameplay screen for the partial WorldGame class. Each method
 * redraws on every GUI event from shared fields such as model, modal, selected, target, amount,
 * cardSelection, zoom and pan, and writes back to them when a button is pressed. Card trades and
 * moves go to the model directly in local play, or through SendOnlineMove when isOnlineMatch is
 * set. While a modal is open, the menu and gameplay screens turn off their own controls through
 * GUI.enabled, restore it, and then draw the modal on top.
 */
using System;
using BraleMex.Online;
using UnityEngine;

namespace BraleMex
{
    public partial class WorldGame
    {
        /// <summary>
        /// The font size is the physical-minimum size for 22, clamped to 22–32. Trading needs the
        /// viewer to be the current player, in the Reinforce phase, with no winner (winner &lt; 0);
        /// online it also needs our turn, no pending move and a live connection. The hand holds
        /// card type indices, and cardSelection holds hand positions, not types. In the grid, the
        /// column count is clamped between 2 and floor(width/320), which is itself clamped to 2–5.
        /// For example, a 1000-wide panel with 5 cards gives 3 columns, 2 rows and cards
        /// (1000−28−40)/3 ≈ 310.7 wide. Pressing Seç calls Remove first, and a card is added only
        /// if it was not already selected and fewer than 3 are chosen.
        /// </summary>
        void DrawAtlasCards()
        { float w = atlasModalSize.x, h = atlasModalSize.y; int fs = Mathf.Clamp(GameplayLayout.EnsureMinPhysicalFontSize(22, GameplayLayout.CurrentScale), 22, 32); var cards = model.Hand(cardViewer); bool canTrade = model.State.player == cardViewer && model.State.phase == Phase.Reinforce && model.State.winner < 0 && (!isOnlineMatch || (IsOnlineMyTurn() && !HasPendingOnlineMove && !isOnlineDisconnected && !isReconnecting)); AtlasGraphics.Label(new Rect(28, 14, w - 56, 60), "Kartların · " + cards.Count + " kart", AtlasText(fs + 14, true)); AtlasGraphics.Label(new Rect(28, 78, w - 56, 48), "3 aynı tür veya her türden 1 kart = +" + model.NextCardBonus + " asker", AtlasText(fs)); string[] labels = { "Piyade", "Süvari", "Topçu" }; Rect panel = new Rect(28, 146, w - 56, h - 410); if (cardInspectIndex >= 0 && cardInspectIndex < cards.Count) { int typeIndex = cards[cardInspectIndex]; if (typeIndex >= 0 && typeIndex < 3) { GUI.DrawTexture(new Rect(panel.x, panel.y, panel.width * 0.40f, panel.height), cardImages[typeIndex], ScaleMode.ScaleToFit, true); AtlasGraphics.Label(new Rect(panel.x + panel.width * 0.45f, panel.y + 24, panel.width * 0.52f, 64), labels[typeIndex], AtlasText(fs + 14, true)); var detail = AtlasText(fs); detail.wordWrap = true; AtlasGraphics.Label(new Rect(panel.x + panel.width * 0.45f, panel.y + 110, panel.width * 0.48f, 180), "Her fetih turunun sonunda bir kart kazanırsın. Aynı türden üç kartı veya üç farklı türü birlikte takas ederek asker alabilirsin.", detail); if (AtlasAction(new Rect(panel.x + panel.width * 0.45f, panel.yMax - 100, panel.width * 0.48f, 90), "Kartlara dön", false, true, fs)) cardInspectIndex = -1; } } else if (cards.Count == 0) AtlasGraphics.Label(panel, "Henüz kartın yok. Bölge fethederek kart kazan.", AtlasText(fs + 2, false, TextAnchor.MiddleCenter)); else { int columns = Mathf.Clamp(cards.Count, 2, Mathf.Clamp(Mathf.FloorToInt(panel.width / 320f), 2, 5)); float cardW = (panel.width - 28 - (columns - 1) * 20) / columns; float cardH = Mathf.Max(330f, panel.height - 16); int rows = Mathf.CeilToInt(cards.Count / (float)columns); cardScrollPos = GUI.BeginScrollView(panel, cardScrollPos, new Rect(0, 0, panel.width - 28, rows * (cardH + 20)), false, false); for (int i = 0; i < cards.Count; i++) { int typeIndex = cards[i]; Rect card = new Rect((i % columns) * (cardW + 20), (i / columns) * (cardH + 20), cardW, cardH); bool selectedCard = cardSelection.Contains(i); Fill(card, selectedCard ? V1Theme.BrassEdge : V1Theme.CardBg); AtlasGraphics.Label(new Rect(card.x + 16, card.y + 8, card.width - 32, 48), typeIndex >= 0 && typeIndex < 3 ? labels[typeIndex] : "Kart", AtlasText(fs + 6, true, TextAnchor.MiddleCenter)); Rect illustration = new Rect(card.x + 24, card.y + 66, card.width - 48, card.height - 180); if (typeIndex >= 0 && typeIndex < 3 && cardImages != null) GUI.DrawTexture(illustration, cardImages[typeIndex], ScaleMode.ScaleToFit, true); if (AtlasGraphics.Button(illustration, GUIContent.none, GUIStyle.none)) cardInspectIndex = i; if (AtlasAction(new Rect(card.x + 14, card.yMax - 104, card.width - 28, 92), selectedCard ? "Seçildi · kaldır" : "Seç", selectedCard, true, fs + 2) && !cardSelection.Remove(i)) { if (cardSelection.Count < 3) cardSelection.Add(i); else Notify("Takas için tam 3 kart seç."); } } GUI.EndScrollView(); }
            // Validity is checked on the selected hand positions, and the verdict is shown only at
            // exactly 3. The suggest button is enabled only when FindCardSet finds a set, and it
            // replaces the selection with that set. The map button returns at once, so the trade
            // button is not drawn after the modal closes. An online trade only sends the command
            // and leaves the selection as it is. A local trade clears the selection and closes the
            // modal only when Action reports that model.TradeCards succeeded.
            bool valid = model.ValidCardSet(System.Linq.Enumerable.ToArray(cardSelection), cardViewer); var suggestedSet = model.FindCardSet(cardViewer); float boxW = (w - 76) / 2f; AtlasGraphics.Label(new Rect(28, h - 246, boxW, 64), cardSelection.Count + " / 3 seçildi" + (cardSelection.Count == 3 ? valid ? " · Geçerli üçlü" : " · Üçlü uygun değil" : ""), AtlasText(fs, true)); if (AtlasAction(new Rect(48 + boxW, h - 248, boxW, 92), "Uygun üçlüyü seç", false, suggestedSet != null, fs)) { cardSelection.Clear(); cardSelection.UnionWith(suggestedSet); } if (AtlasAction(new Rect(28, h - 156, boxW, 108), "Haritaya dön", false, true, fs + 4)) { CloseModal(); return; } string tradeLabel = HasPendingOnlineMove ? "Onay bekleniyor" : "Takas et · +" + model.NextCardBonus + " asker"; if (AtlasAction(new Rect(48 + boxW, h - 156, boxW, 108), tradeLabel, true, canTrade && valid, fs + 4)) { if (isOnlineMatch) { SendOnlineMove(CommandType.TradeCards, -1, -1, 0, System.Linq.Enumerable.ToArray(cardSelection)); Notify("Takas isteği gönderildi."); } else if (Action(() => model.TradeCards(System.Linq.Enumerable.ToArray(cardSelection)))) { cardSelection.Clear(); modal = ""; PlayCue(GameCue.Trade); Notify("Ek asker hakkını kendi bölgelerine yerleştir."); } } AtlasGraphics.Label(new Rect(28, h - 43, w - 56, 34), canTrade ? "İllüstrasyona dokunarak kartı inceleyebilirsin." : "Takas, kendi sıranın yerleştirme aşamasında yapılır.", AtlasText(Math.Max(18, fs - 3))); }
        /// <summary>
        /// Hit test for the fortify status ribbon. Its rect must match the one drawn in
        /// DrawAtlasMobileGameplay, so that taps on the ribbon are kept from reaching the board. It
        /// returns false when there is no model or state.
        /// </summary>
        bool AtlasFortifyStatusContains(Vector2 point) => model?.State != null && model.State.phase == Phase.Fortify && new Rect(150, board.yMax - 82, board.width - 32, 72).Contains(point);
        /// <summary>
        /// Region ids of 0 or below mean no attack, so nothing is drawn. There are three looks:
        /// live dice rolling, a recent trail for this same source and target, and otherwise a plain
        /// pulsing ring on the target. The recent trail fades during the last 2.5 s before expiry;
        /// with 1.25 s left its alpha is 0.5 × 0.75 = 0.375. Flow frames loop 12 textures at 16
        /// fps, and reduced motion pins frame 0. The moving sprite loops along each segment at
        /// Repeat(time × speed, 1); at speed 0.7 a pass takes about 1.43 s.
        /// </summary>
        void DrawAtlasAttackEffect(int source, int destination, Rect view, float scale)
        { if (model == null || source <= 0 || destination <= 0) return; var sourceRegion = model.Region(source); var targetRegion = model.Region(destination); if (sourceRegion == null || targetRegion == null) return; bool reducedMotion = preferences != null && preferences.reducedMotion; var segments = MapTopology.Segments(new[] { new Vector2(sourceRegion.cx, sourceRegion.cy), new Vector2(targetRegion.cx, targetRegion.cy) }); bool battleActive = battle != null && battleFlow == BattleFlowState.Rolling; bool recent = lastAttackTrail != null && lastAttackTrail.IsActiveOnMap && lastAttackTrail.source == source && lastAttackTrail.target == destination; Color lineColor = battleActive ? new Color(1f, 0.36f, 0.22f, 0.92f) : recent ? new Color(.85f, .55f, .32f, Mathf.Clamp01((lastAttackTrail.expiry - PresentationTime) / 2.5f) * .75f) : new Color(.96f, .82f, .42f, .85f); float thickness = battleActive ? 3.5f : recent ? 2.2f : 2.8f; int frame = reducedMotion ? 0 : Mathf.FloorToInt(PresentationTime * 16) % 12; var flow = AtlasGraphics.Texture("VFX/attack_flow_" + frame.ToString("00")); foreach (var segment in segments) { Vector2 a = view.position + segment.from * scale, b = view.position + segment.to * scale; DrawLine(a, b, lineColor, thickness); if (!reducedMotion && !recent) { float speed = battleActive ? 1.4f : 0.7f; Vector2 p = Vector2.Lerp(a, b, Mathf.Repeat(PresentationTime * speed, 1f)); DrawMapTexture(new Rect(p.x - 20, p.y - 20, 40, 40), flow); } }
            // Screen position of the target centre: the view origin plus map coordinates times
            // scale.
            float targetX = view.x + targetRegion.cx * scale; float targetY = view.y + targetRegion.cy * scale;
            // Only during rolling with motion allowed: a hit sprite runs at 14 fps at the midpoint
            // of the first segment, and a crosshair pulses between 48 and 60 px. When reduced
            // motion is on, rolling falls through to the recent or idle branch. The attacker loss
            // badge in the recent branch below measures age from mapStartTime, or from timestamp
            // when mapStartTime is not positive.
            if (battleActive && !reducedMotion) { if (segments.Length > 0) { var mid = Vector2.Lerp(view.position + segments[0].from * scale, view.position + segments[0].to * scale, .5f); int hitFrame = Mathf.FloorToInt(PresentationTime * 14f) % 12; var hit = AtlasGraphics.Texture("VFX/skill_hit_" + hitFrame.ToString("00")); DrawMapTexture(new Rect(mid.x - 24, mid.y - 24, 48, 48), hit); } var crosshair = AtlasGraphics.Texture("VFX/overlay_selected"); float size = 54 + Mathf.Sin(PresentationTime * 8f) * 6f; DrawMapTexture(new Rect(targetX - size / 2, targetY - size / 2, size, size), crosshair); }
            else if (recent)
            { float recentAge = PresentationTime - (lastAttackTrail.mapStartTime > 0 ? lastAttackTrail.mapStartTime : lastAttackTrail.timestamp); float alpha = Mathf.Clamp01((lastAttackTrail.expiry - PresentationTime) / 2.5f); if (lastAttackTrail.lostAttack > 0) { float sx = view.x + (model.Region(lastAttackTrail.source)?.cx ?? 0) * scale; float sy = view.y + (model.Region(lastAttackTrail.source)?.cy ?? 0) * scale; float rise = reducedMotion ? 0 : Mathf.Min(18f, recentAge * 8f); Rect lossR = new Rect(sx - 48, sy - 44 - rise, 96, 30); Fill(lossR, new Color(0.12f, 0.04f, 0.04f, 0.88f * alpha)); DrawRectOutline(lossR, new Color(0.92f, 0.30f, 0.25f, 0.92f * alpha), 1.2f); GUIStyle lossStyle = AtlasText(18, true, TextAnchor.MiddleCenter); lossStyle.normal.textColor = new Color(1f, 0.85f, 0.85f, alpha); AtlasGraphics.Label(lossR, "−" + lastAttackTrail.lostAttack + " asker", lossStyle); }
                // The defender loss badge mirrors the attacker badge but sits over the target
                // centre. Both rise by up to 18 px at 8 px per second of age, stay still under
                // reduced motion, and fade with the same alpha as the trail line.
                if (lastAttackTrail.lostDefense > 0) { float rise = reducedMotion ? 0 : Mathf.Min(18f, recentAge * 8f); Rect lossR = new Rect(targetX - 48, targetY - 44 - rise, 96, 30); Fill(lossR, new Color(0.12f, 0.04f, 0.04f, 0.88f * alpha)); DrawRectOutline(lossR, new Color(0.92f, 0.30f, 0.25f, 0.92f * alpha), 1.2f); GUIStyle lossStyle = AtlasText(18, true, TextAnchor.MiddleCenter); lossStyle.normal.textColor = new Color(1f, 0.85f, 0.85f, alpha); AtlasGraphics.Label(lossR, "−" + lastAttackTrail.lostDefense + " asker", lossStyle); }
                // The capture ring plays 16 frames at 12 fps and grows from 56 to 80 px over the
                // first 2 s. Under reduced motion it is fixed at frame 0 and 64 px.
                if (lastAttackTrail.captured) { int ringFrame = reducedMotion ? 0 : Mathf.FloorToInt(recentAge * 12) % 16; var ring = AtlasGraphics.Texture("VFX/capture_ring_" + ringFrame.ToString("00")); float size = reducedMotion ? 64f : 56 + Mathf.Min(24, recentAge * 12f); DrawMapTexture(new Rect(targetX - size / 2, targetY - size / 2, size, size), ring); return; } }
            else
            { var ring = AtlasGraphics.Texture("VFX/overlay_selected"); float pulse = reducedMotion ? 52f : 52f + Mathf.Sin(Time.unscaledTime * 4f) * 4f; DrawMapTexture(new Rect(targetX - pulse / 2, targetY - pulse / 2, pulse, pulse), ring); }
        }
        /// <summary>
        /// The menu is disabled while a modal is open or a mandatory update is not cleared, and
        /// GUI.enabled is restored afterwards. showPlayOptions switches between the mode-choice
        /// page and the main page. The resume label prefers a pending online session, then a local
        /// save, and is disabled when neither exists. On click, storage is read again, and the
        /// online session resumes only if its room code still matches; otherwise the local save
        /// loads if there is one. A second button opens the local save when both kinds exist. With
        /// only local saves, and both classic and tactical present, it switches to the mode other
        /// than ActiveLocalMode.
        /// </summary>
        void DrawAtlasMobileMenu(float w, float h)
        { GUI.DrawTexture(new Rect(0, 0, w, h), V1Theme.MenuBackground, ScaleMode.ScaleAndCrop, false); Fill(new Rect(0, 0, 790, h), new Color(.04f, .06f, .08f, .86f)); bool oldEnabled = GUI.enabled; bool blocking = modal != ""; GUI.enabled = oldEnabled && !blocking && IsMandatoryUpdateCleared(); AtlasGraphics.Label(new Rect(88, 52, 680, 90), "Dünya Klasik", AtlasText(76, true)); AtlasGraphics.Label(new Rect(92, 150, 640, 50), "Takımını kur. Dünyaya hükmet.", AtlasText(32)); if (showPlayOptions) { AtlasGraphics.Label(new Rect(88, 210, 640, 50), "Nasıl oynamak istersin?", AtlasText(38, true)); if (AtlasAction(new Rect(88, 270, 640, 96), "Arkadaşlarınla çevrimiçi", true, true, 34)) TriggerMenuOptionOnline(); if (AtlasAction(new Rect(88, 380, 640, 96), "Aynı cihazda · 1v1 / 2v2 / 3v3", false, true, 30)) TriggerMenuOptionSameDevice(); if (AtlasAction(new Rect(88, 490, 640, 96), "Taktik Birlikler (Deneysel · Yerel 1v1)", false, true, 28)) TriggerMenuOptionTacticalBattle(); if (AtlasAction(new Rect(88, 600, 640, 84), "Ana menüye dön", false, true, 28)) TriggerMenuBackToMain(); } else { if (AtlasAction(new Rect(88, 250, 640, 116), "Oyna", true, true, 44)) TriggerMenuOynaChoice(); bool hasPending = OnlineSessionStorage.HasPendingSession(out var pending, out _); float y = 386; if (AtlasAction(new Rect(88, y, 640, 104), hasPending ? "Çevrimiçi maçına dön" : cachedSaveExists ? "Kayıtlı maçına devam et" : "Henüz kayıtlı maç yok", false, hasPending || cachedSaveExists, 32)) { if (hasPending && OnlineSessionStorage.HasPendingSession(out var current, out _) && current.roomCode == pending.roomCode) ResumeSavedOnlineSession(current); else if (cachedSaveExists) LoadLocalSaveFromMenu(); } if (hasPending && cachedSaveExists && AtlasAction(new Rect(88, y + 120, 640, 86), "Aynı cihazdaki kaydı aç", false, true, 28)) LoadLocalSaveFromMenu(); else if (!hasPending && cachedSaveExists && cachedClassicExists && cachedTacticalExists) { string modeTarget = ActiveLocalMode == "tactical" ? "classic" : "tactical"; string buttonLabel = ActiveLocalMode == "tactical" ? "Klasik maça geç (" + cachedClassicCaption + ")" : "Taktik maça geç (" + cachedTacticalCaption + ")"; if (AtlasAction(new Rect(88, y + 120, 640, 86), buttonLabel, false, true, 24)) LoadLocalSaveFromMenu(modeTarget); }
                // The footer drops from 520 to 610 exactly in the two cases where the second
                // button above was drawn. The version label is drawn after the controls, and
                // GUI.enabled is restored before the centered 800×650 modal, so the modal stays
                // interactive.
                float footerY = hasPending && cachedSaveExists || !hasPending && cachedSaveExists && cachedClassicExists && cachedTacticalExists ? 610 : 520; if (AtlasAction(new Rect(88, footerY, 310, 98), "Nasıl oynanır", false, true, 30)) OpenHelp(); if (AtlasAction(new Rect(418, footerY, 310, 98), "Ayarlar", false, true, 32)) OpenSettings(); if (AtlasAction(new Rect(88, footerY + 118, 640, 98), "Sürümü denetle", false, true, 32)) TriggerVersionCheck(); } AtlasGraphics.Label(new Rect(88, h - 68, w - 180, 44), AppVersionConfig.FullVersionString, AtlasText(26)); GUI.enabled = oldEnabled; if (blocking) DrawModal(new Rect((w - 800) / 2, (h - 650) / 2, 800, 650), w, h); }
        /// <summary>
        /// Any phase other than Reinforce or Attack is labelled as fortify. The board rect is
        /// recomputed from the layout each frame and stored in the field that
        /// AtlasFortifyStatusContains reads. Board input is off while a modal is open or while the
        /// pointer is over the map controls or the fortify ribbon. Fit resets zoom to 1 and pan to
        /// zero, and the zoom buttons scale by 1.3 about the board center.
        /// </summary>
        void DrawAtlasMobileGameplay(float w, float h)
        { Fill(new Rect(0, 0, w, h), V1Theme.DeepBg); MatchState state = model.State; bool oldEnabled = GUI.enabled; bool blocking = modal != ""; GUI.enabled = oldEnabled && !blocking; Fill(new Rect(0, 0, w, 96), V1Theme.PanelMain); AtlasGraphics.Label(new Rect(24, 10, w - 400, 70), "Tur " + state.turn + " · " + model.PlayerName(state.player), AtlasText(36, true)); string phase = state.phase == Phase.Reinforce ? "Yerleştir" : state.phase == Phase.Attack ? "Saldır" : "Takviye"; AtlasGraphics.Label(new Rect(w * .5f - 160, 12, 400, 64), phase, AtlasText(34, true, TextAnchor.MiddleCenter)); if (AtlasAction(new Rect(w - 180, 4, 164, 92), "Menü", false, true, 32)) { previousModal = ""; modal = "pause"; } board = AtlasMobileLayout.Board(w, h); Fill(board, V1Theme.OceanMain); GUI.DrawTexture(board, V1Theme.OceanMapTex, ScaleMode.StretchToFill); DrawBoard(board, !blocking && !AtlasMobileLayout.MapControlContains(w, Event.current.mousePosition) && !AtlasFortifyStatusContains(Event.current.mousePosition)); DrawConquestBanner(board); if (AtlasAction(AtlasMobileLayout.Fit(w), "Tam harita", false, true, 27)) { zoom = 1; pan = Vector2.zero; } if (AtlasAction(AtlasMobileLayout.ZoomOut(w), "−", false, true, 38)) MapNavigation.ZoomAt(board, board.size / 2, zoom / 1.3f, ref zoom, ref pan); if (AtlasAction(AtlasMobileLayout.ZoomIn(w), "+", false, true, 38)) MapNavigation.ZoomAt(board, board.size / 2, zoom * 1.3f, ref zoom, ref pan);
            // There is one 92-high profile tile per player, spaced 94 px from y 112, and the
            // current player's tile is highlighted. Tapping any tile opens the teams modal with no
            // modal to return to.
            for (int i = 0; i < model.PlayerCount; i++) { Rect profile = new Rect(14, 112 + i * 94, 102, 92); Fill(profile, i == state.player ? V1Theme.CardBg : V1Theme.PanelMain); if (AtlasGraphics.Button(profile, GUIContent.none, GUIStyle.none)) { modal = "atlasTeams"; previousModal = ""; } GUI.DrawTexture(new Rect(profile.x + 29, profile.y + 4, 44, 44), AtlasGraphics.Identity(PlayerColorIndex(i)), ScaleMode.ScaleToFit, true); AtlasGraphics.Label(new Rect(profile.x + 2, profile.y + 47, 98, 36), GameplayLayout.FormatTroopCount(PlayerTotalTroops(i)), AtlasText(30, true, TextAnchor.MiddleCenter)); }
            if (AtlasAction(new Rect(14, h - 194, 102, 92), "Kartlar", false, true, 24)) OpenCards(); if (AtlasAction(new Rect(14, h - 98, 102, 92), "Geçmiş", false, true, 24)) OpenHistory(); Fill(new Rect(132, h - 184, w - 148, 168), V1Theme.PanelMain); string from = selected > 0 ? model.Region(selected).name : "Bir bölge seç"; string toTargetText = target > 0 ? " → " + model.Region(target).name : "";
            // In Reinforce the context shows the remaining reserve; in other phases it shows the
            // arrow and the target name, if a target is set.
            string context = state.phase == Phase.Reinforce ? " · Kalan asker: " + state.reserve : toTargetText;
            // In a tactical match during placement, a narrower label and three unit-type buttons
            // take the place of the wide clear button.
            if (state.isTacticalBirlikMatch && state.phase == Phase.Reinforce)
            {
                AtlasGraphics.Label(new Rect(152, h - 180, 270, 48), from + context, AtlasText(28, true));
                var allTactical = new[] { TacticalBattle.TacticalUnitType.Taarruz, TacticalBattle.TacticalUnitType.Muhafiz, TacticalBattle.TacticalUnitType.Topcu };
                string[] tNames = { "Taarruz", "Muhafız", "Topçu" };
                string[] tIcons = { "⚔", "🛡", "💣" };
                float startX = 432;
                // The type buttons share the space from x 432 to 240 px short of the right edge,
                // minus 20. For example, w = 1280 gives 588/3 = 196, clamped to 150.
                float totalSpace = w - 240 - startX - 20;
                float tW = Mathf.Clamp(totalSpace / 3f, 84f, 150f);

                for (int i = 0; i < 3; i++)
                {
                    bool sel = chosenDeployType == allTactical[i];
                    Rect r = new Rect(startX + i * (tW + 8), h - 182, tW, 46);
                    string unitLabel = tIcons[i] + " " + tNames[i];
                    // A button is highlighted when its type matches chosenDeployType, and pressing
                    // it sets that type. The type icon is drawn over the left part of the button
                    // afterwards.
                    if (AtlasAction(r, unitLabel, sel, true, 22)) chosenDeployType = allTactical[i];
                    Texture2D tIconTex = TacticalBattle35Visuals.GetUnitTypeIcon(allTactical[i]);
                    if (tIconTex != null) GUI.DrawTexture(new Rect(r.x + 6, r.y + 9, 28, 28), tIconTex, ScaleMode.ScaleToFit, true);
                }

                // Clearing is disabled while an online move awaits confirmation, so the selection
                // it was sent with stays in place.
                if (AtlasAction(new Rect(w - 230, h - 180, 210, 48), "Seçimi temizle", false, !HasPendingOnlineMove, 22)) ClearTroopSelection();
            }
            else
            {
                // Outside tactical placement, the label is wider and the clear button covers both
                // picking another source and clearing.
                AtlasGraphics.Label(new Rect(152, h - 180, w - 680, 48), from + context, AtlasText(30, true)); if (AtlasAction(new Rect(w - 504, h - 180, 484, 48), "Başka kaynak / seçimi temizle", false, !HasPendingOnlineMove, 25)) ClearTroopSelection(); }
            // In Reinforce, max is the smaller of the reserve and the room below EffectiveArmyCap;
            // on a region the player does not own (draft aid) the remaining aid budget also caps
            // it. A valid fortify pair uses MaxFortifyAmount instead. For example, reserve 5, cap
            // 20 and 18 troops give max 2, so an amount of 4 clamps to 2. A max of zero or below
            // is raised to 1.
            int max = 1; if (selected > 0 && state.phase == Phase.Reinforce) { max = Math.Min(state.reserve, model.EffectiveArmyCap - state.troops[selected]); if (state.owners[selected] != state.player) max = Math.Min(max, model.RemainingDraftAidBudget); } if (selected > 0 && target > 0 && state.phase == Phase.Fortify && model.FortifyError(selected, target) == null) max = model.MaxFortifyAmount(selected, target); max = Math.Max(1, max); amount = Mathf.Clamp(amount, 1, max);
            // The amount stepper appears only outside Attack. In Attack, its place holds a button
            // that clears both selected and target.
            if (state.phase != Phase.Attack) { if (AtlasAction(AtlasMobileLayout.Minus(h), "−", false, amount > 1, 38)) amount--; AtlasGraphics.Label(AtlasMobileLayout.Amount(h), amount.ToString(), AtlasText(38, true, TextAnchor.MiddleCenter)); if (AtlasAction(AtlasMobileLayout.Plus(h), "+", false, amount < max, 38)) amount++; if (AtlasAction(AtlasMobileLayout.All(h), "Tümü", false, true, 30)) amount = max; }
            else if (AtlasAction(new Rect(152, h - 112, 460, 92), "Seçimi temizle", false, true, 30)) target = selected = -1;
            // In a local tactical match during the computer's turn, the main button pauses or
            // resumes the bot's presentation instead of making a move.
            bool botActive = !isOnlineMatch && ComputerTurn && state.isTacticalBirlikMatch;
            bool isDraftAid = state.phase == Phase.Reinforce && selected > 0 && state.owners[selected] != state.player;
            bool captureAdvance = OwnsCaptureAdvance;
            // Enabling follows a fixed priority: bot turn, then the pending capture-advance step,
            // then the phase. Draft aid and normal placement are checked separately.
            bool enabled = botActive || (captureAdvance ? !HasPendingOnlineMove : state.phase == Phase.Reinforce ? isDraftAid ? CanTriggerDraftAid() : CanTriggerPlace() : state.phase == Phase.Attack ? CanTriggerAttack() : CanTriggerFortify());
            // The tactical placement label prints the amount and the enum name of
            // chosenDeployType.
            string label = botActive ? (tacticalBotPresentationPaused ? "▶ Devam Et" : "⏸ Duraklat")
                : captureAdvance ? "Fetih askerlerini düzenle" : state.phase == Phase.Reinforce ? (isDraftAid ? "Müttefike yardım" : state.isTacticalBirlikMatch ? string.Format("{0} {1} Yerleştir", amount, chosenDeployType) : "Asker yerleştir") : state.phase == Phase.Attack ? "Saldır" : HasPendingOnlineMove ? "Onay bekleniyor…" : "Asker aktar";
            // The press dispatch follows the same priority order as the enabled check and the
            // label, so all three stay consistent.
            if (AtlasAction(AtlasMobileLayout.Action(w, h), label, true, enabled, 32)) { if (botActive) { PlayCue(GameCue.Select); ToggleTacticalBotPause(); } else if (captureAdvance) OpenCaptureAdvance(); else if (state.phase == Phase.Reinforce) { if (isDraftAid) TryTriggerDraftAid(); else TryTriggerPlace(); } else if (state.phase == Phase.Attack) TryTriggerAttack(); else TryTriggerFortify(); }
            // While excess reserve can be discarded, this button discards it instead of advancing
            // the phase. It is disabled during capture advance.
            string next = state.phase == Phase.Reinforce ? "Saldırıya geç" : state.phase == Phase.Attack ? "Takviyeye geç" : "Turu bitir"; bool discard = CanTriggerDiscardReserve(); if (AtlasAction(AtlasMobileLayout.Next(w, h), discard ? "Fazla askeri bırak" : next, false, !captureAdvance && (discard || CanTriggerAdvancePhase()), 28)) { if (discard) TryTriggerDiscardReserve(); else TryTriggerAdvancePhase(); }
            if (state.phase == Phase.Fortify)
            {
                // A null block reason means the fortify can proceed; the ribbon then states the
                // amount, or the cap for a distant transfer.
                string reason = FortifyBlockReason();
                if (reason == null)
                {
                    if (!model.IsDistantFortify(selected, target)) reason = "Hazır · " + amount + " asker aktarılacak. Kaynakta en az 1 asker kalır.";
                    else reason = "Uzak nakil · en fazla " + model.MaxFortifyAmount(selected, target) + " asker";
                }
                // This rect must stay identical to the one tested in AtlasFortifyStatusContains.
                Rect ribbon = new Rect(150, board.yMax - 82, board.width - 32, 72);
                Fill(ribbon, V1Theme.InsetDark);
                AtlasGraphics.Label(new Rect(ribbon.x + 14, ribbon.y + 6, ribbon.width - 28, 60), reason, new GUIStyle(AtlasText(27)) { wordWrap = true });
            }
            // A transient message shows until messageUntil passes on the realtimeSinceStartup
            // clock.
            if (messageUntil > Time.realtimeSinceStartup && !string.IsNullOrEmpty(message)) { Rect ribbon = new Rect(150, 118, w - 650, 72); Fill(ribbon, V1Theme.InsetDark); AtlasGraphics.Label(new Rect(ribbon.x + 12, ribbon.y + 8, ribbon.width - 24, 56), message, AtlasText(27)); }
            // GUI.enabled is restored before any modal is drawn. The disconnect modal is drawn
            // last, so it sits above any other modal.
            GUI.enabled = oldEnabled; if (blocking) DrawModal(new Rect((w - 800) / 2, (h - 650) / 2, 800, 650), w, h); if (isOnlineDisconnected) DrawOnlineDisconnectModal(w, h); }
    }
}
