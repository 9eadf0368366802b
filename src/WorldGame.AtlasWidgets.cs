/*
 * Draws the atlas-styled immediate-mode widgets for a match and runs the modal flow around
 * conquest. `CloseModal` and `CompleteCaptureAdvance` share the `modal`/`previousModal` string
 * pair to decide which screen follows. `DrawAtlasCaptureAdvance` keeps `advanceAmount` inside the
 * allowed range each frame and hands it to `CompleteCaptureAdvance`, which either sends an online
 * command or applies the move locally. Region badges are drawn by `DrawAtlasRegionBadge` and
 * hit-tested by `AtlasCounterAt`, which use the same `AtlasBadgeDiameter` sizing. Other helpers
 * restyle GUIStyle fields found by reflection, draw the top bar and battle cards, render 3D dice
 * with a permanent fallback on failure, and build battle-bonus text.
 */
using System;
using System.Linq;
using UnityEngine;
using BraleMex.Online;

namespace BraleMex
{
    public partial class WorldGame : MonoBehaviour
    {
        /// <summary>
        /// Resolves which screen follows the current modal, and the order of checks matters. Fixed
        /// exits come first, then the update lock, then victory, then a pending capture advance,
        /// then a stored previous modal, and only then a full close.
        /// </summary>
        public void CloseModal()
        {
            if (modal == "saveBusy") { Application.Quit(); return; }
            if (modal == "saveError") { OpenNewMatch(); return; }
            if (modal == "localSetup") { OpenNewMatch(); return; }
            // While the mandatory update is not cleared, the update dialogs cannot be dismissed;
            // returning leaves `modal` unchanged.
            if (!IsMandatoryUpdateCleared() && (modal == "startupUpdateDialog" || modal == "updateCheck")) return;
            // Starts the 4-second conquest banner before the branches below, so it runs whichever
            // screen comes next.
            if (pendingConquestBanner) { conquestBannerUntil = Time.unscaledTime + 4f; pendingConquestBanner = false; }
            // A decided match (winner >= 0) overrides any stored previous modal, which is cleared
            // so closing victory does not bounce back.
            if (model != null && model.State != null && model.State.winner >= 0) { modal = "victory"; previousModal = ""; return; }
            // While this player owns a pending capture advance, closing the advance screen or a
            // battle that captured reopens the advance instead of dismissing it.
            if (OwnsCaptureAdvance && (modal == "advance" || (modal == "battle" && battle != null && battle.captured))) { OpenCaptureAdvance(); return; }
            // Drops a stale "advance" return target once ownership is gone, so the restore below
            // cannot reopen a screen the player can no longer submit.
            if (previousModal == "advance" && !OwnsCaptureAdvance) previousModal = "";
            if (!string.IsNullOrEmpty(previousModal)) { modal = previousModal; previousModal = ""; return; }
            // The attack trail is shown on the map for 2.5 only when a battle modal closes outside
            // the Rolling state.
            if (modal == "battle" && lastAttackTrail != null && battleFlow != BattleFlowState.Rolling) lastAttackTrail.ActivateOnMap(2.5f);
            // Deferred feedback starts only on a full close, not when another modal takes over.
            modal = ""; StartDeferredFeedback();
        }
        /// <summary>
        /// Amount picker with a floor of 1. "+" and "Tümü" cap at Math.Max(1, maximum), so with
        /// maximum 0 "Tümü" still sets 1. "−" lowers toward 1 without checking the maximum.
        /// </summary>
        void DrawAmountControls(MatchState state, int maximum) {
            AtlasGraphics.Label(new Rect(10, 220, 185, 32), "Asker miktarı", small);
            // The route button appears only in the Fortify phase and is enabled only when
            // FortifyError reports no error for the current selected/target pair.
            if (state.phase == Phase.Fortify && Button(new Rect(210, 216, 100, 37), "Rota", model.FortifyError(selected, target)==null)) OpenTransferRoute();
            if (Button(new Rect(10, 258, 55, 50), "−", true)) amount = Math.Max(1, amount - 1);
            AtlasGraphics.Label(new Rect(80, 260, 70, 50), amount.ToString(), heading);
            if (Button(new Rect(155, 258, 55, 50), "+", true)) amount = Math.Min(Math.Max(1, maximum), amount + 1);
            if (Button(new Rect(220, 258, 90, 50), "Tümü", true)) amount = Math.Max(1, maximum);
        }
        public void CompleteCaptureAdvance(int extra) {
            // An advanceSource of 0 or less means there is no pending advance, so nothing is
            // submitted.
            MatchState state = model?.State; if (state == null || state.advanceSource <= 0) return;
            if (!CanSubmitCaptureAdvance) return;
            int source = state.advanceSource, destination = state.advanceTarget, maximum = model.AdvanceMaximum;
            // Requests above the model's limit are cut down; with AdvanceMaximum 5, an extra of 9
            // becomes 5 and -2 becomes 0.
            extra = Mathf.Clamp(extra, 0, maximum);
            if (isOnlineMatch) {
                // Online fetih aktarımı sunucu canonical state'iyle ilerler; apply/reject
                // gelene kadar modal çekilmez.
                if (HasPendingOnlineMove || isOnlineDisconnected || isReconnecting || BraleMex.Online.OnlineManager.Instance == null) return;
                // Only the seat whose turn it is in the local state may send the advance.
                if (BraleMex.Online.OnlineManager.Instance.MyPlayerIndex != state.player) return;
                // Pins the advance screen and clears the return target while the command is in
                // flight.
                modal = "advance"; previousModal = "";
                // Source and target are sent as -1; only `extra` carries the player's choice.
                SendOnlineMove(BraleMex.Online.CommandType.CaptureAdvance, -1, -1, extra);
                return;
            }
            // If the model call reports failure, the modal and selection are left as they were.
            if (!Action(() => model.FinishCaptureAdvance(extra))) return;
            // The battle summary is updated only when it describes this same source/target pair.
            // It adds the extra troops to `moved` and snapshots both regions' counts after the
            // move.
            if (battle != null && battle.source == source && battle.target == destination) {
                battle.moved += extra;
                battle.sourceAfter = model.State.troops[source]; battle.targetAfter = model.State.troops[destination];
            }
            TriggerConquestBanner(destination, model.State.player, model.State.troops[destination]);
            // Without a battle record, the current player is passed in the defender slot.
            ShowFeedback(source, destination, model.State.troops[destination], model.State.player, battle != null ? battle.defender : model.State.player, FeedbackKind.Conquest);
            // Returning to "battle" or "advance" would reopen the finished flow, so those return
            // targets are discarded and the modal simply closes.
            if (!string.IsNullOrEmpty(previousModal) && previousModal != "battle" && previousModal != "advance") {
                modal = previousModal;
                previousModal = "";
            } else modal = "";
            // Clears the target so the selection no longer points at the conquered region.
            target = -1;
            if (lastAttackTrail != null) lastAttackTrail.ActivateOnMap(2.5f);
            if (pendingConquestBanner) { conquestBannerUntil = Time.unscaledTime + 4f; pendingConquestBanner = false; }
        }

        /// <summary>
        /// Restyles each GUIStyle field once, after both the atlas graphics and the v1 styles are
        /// ready. Each field's role is read from its lowercased name. The `atlasStyled` set skips
        /// instances already handled, including one instance shared by several fields.
        /// </summary>
        void ApplyAtlasStyles() {
            if (!AtlasGraphics.Available || !v1StylesReady) return;
            foreach (System.Reflection.FieldInfo field in atlasStyleFields) {
                if (field.FieldType != typeof(GUIStyle)) continue;
                GUIStyle style = field.GetValue(this) as GUIStyle;
                if (style == null || !atlasStyled.Add(style)) continue;
                string name = field.Name.ToLowerInvariant();
                // Font choice goes by name: "counter" gets the number font; "title", "heading",
                // "btn" or exactly "button" gets the heading font; everything else gets the body
                // font. For example, "v1BtnGold" becomes "v1btngold", which contains "btn".
                bool number = name.Contains("counter");
                bool heading = name.Contains("title") || name.Contains("heading") || name.Contains("btn") || name == "button";
                style.font = number ? AtlasGraphics.NumberFont : (heading ? AtlasGraphics.HeadingFont : AtlasGraphics.BodyFont);
                style.fontStyle = FontStyle.Normal;
                style.normal.textColor = V1Theme.TextPrimary;
                style.hover.textColor = V1Theme.TextPrimary;
                if (name.Contains("small") || name.Contains("subtitle") || name.Contains("slogan")) style.normal.textColor = V1Theme.TextSecondary;
                // These light-faced buttons take dark inset text in every state, overriding the
                // primary colour set just above.
                if (name == "button" || name == "v1btncoral" || name == "v1btngold" || name == "v1menubtnoyna" || name == "odabtnactioncoral" || name == "odatabactive") {
                    style.normal.textColor = V1Theme.InsetDark; style.hover.textColor = V1Theme.InsetDark; style.active.textColor = V1Theme.InsetDark;
                }
                if (name == "button") {
                    style.normal.background = V1Theme.BtnCoralNormal; style.hover.background = V1Theme.BtnCoralHover;
                    // The 20-pixel border keeps the coral corners from stretching when the button
                    // is resized.
                    style.active.background = V1Theme.BtnCoralActive; style.border = new RectOffset(20, 20, 20, 20);
                }
                // Checked last, so "disabled" styles end up muted even if an earlier rule coloured
                // them.
                if (name.Contains("disabled")) style.normal.textColor = V1Theme.TextMuted;
            }
            // These two settings run on every call that passes the guard, including calls where
            // every style was already in the set.
            v1MenuMainTitle.fontSize = 54; v1Counter.font = AtlasGraphics.NumberFont;
        }
        /// <summary>
        /// Returns the region id of the badge under `point`, or -1. It rebuilds each badge
        /// rectangle with the same diameter and wide-badge rule as `DrawAtlasRegionBadge`. Region
        /// centres are scaled by view.width / 2200 and ignored outside a 16-pixel inset of the
        /// area.
        /// </summary>
        int AtlasCounterAt(Rect view, Vector2 areaSize, Vector2 point) {
            if (!AtlasGraphics.Available) return -1;
            int best = -1; float bestDistance = float.MaxValue;
            float d = AtlasBadgeDiameter; Rect root = new Rect(16, 16, areaSize.x - 32, areaSize.y - 32);
            foreach (Region r in map.regions) {
                Vector2 center = view.position + new Vector2(r.cx, r.cy) * (view.width / 2200f);
                if (!root.Contains(center)) continue;
                // Counts of 100 or more use a 1.36× wider badge, matching the drawing code, so
                // wide badges stay clickable at their edges.
                float width = d * (model.State.troops[r.id] >= 100 ? 1.36f : 1f);
                Rect exactHit = new Rect(center.x - width * .5f, center.y - d * .5f, width, d);
                float distance = (point - center).sqrMagnitude;
                // When badges overlap, the hit with the nearest centre wins; an approximate
                // distance tie goes to the higher region id.
                if (exactHit.Contains(point) && (distance < bestDistance || (Mathf.Approximately(distance, bestDistance) && r.id > best))) { best = r.id; bestDistance = distance; }
            }
            return best;
        }
        /// <summary>
        /// Badge size grows with the square root of zoom, then is clamped. On desktop, zoom 1 gives
        /// 32 and zoom 4 gives 32 × 2 = 64, clamped to 54; mobile uses base 42 within [38, 68].
        /// </summary>
        float AtlasBadgeDiameter => Mathf.Clamp((IsMobilePlatform ? 42f : 32f) * Mathf.Sqrt(zoom), IsMobilePlatform ? 38f : 28f, IsMobilePlatform ? 68f : 54f);
        /// <summary>
        /// Draws one region's count badge. Badges whose centre is more than 50 pixels outside the
        /// area are skipped. Any size change here must be mirrored in `AtlasCounterAt`, or clicks
        /// will miss.
        /// </summary>
        void DrawAtlasRegionBadge(Region r, Rect mapView, float scale, Rect area) {
            float x = mapView.x + r.cx * scale, y = mapView.y + r.cy * scale; if (x < -50 || x > area.width + 50 || y < -50 || y > area.height + 50) return;
            int owner = model.State.owners[r.id], troops = model.State.troops[r.id];
            // In team mode the badge shell is tinted by team rather than by individual owner.
            int ownerTeam = model.IsTeamMode ? model.Team(owner) : owner;
            float d = AtlasBadgeDiameter;
            float width = d * (troops >= 100 ? 1.36f : 1f);
            Rect rect = new Rect(x - width * .5f, y - d * .5f, width, d);
            Texture2D shell = AtlasGraphics.BadgeShell(PlayerColorIndex(owner), ownerTeam, troops);
            GUI.color = Color.white;
            if (shell != null) DrawMapTexture(rect, shell);
            // A fresh style is built per badge, falling back to `counter` when `v1Counter` is
            // null. The text size tracks the diameter (55%), so numbers scale with zoom.
            GUIStyle st = new GUIStyle(v1Counter ?? counter) { font = AtlasGraphics.NumberFont, fontStyle = FontStyle.Normal, fontSize = Mathf.RoundToInt(d * .55f), alignment = TextAnchor.MiddleCenter, clipping = TextClipping.Overflow };
            st.normal.textColor = V1Theme.TextPrimary;
            AtlasGraphics.Label(rect, troops.ToString(), st);
            if (r.id == selected || r.id == target) {
                // The target region gets the "selected" overlay and the source region the "source"
                // overlay, each drawn at 1.2× the badge size.
                Texture2D overlay = AtlasGraphics.Texture(r.id == target ? "VFX/overlay_selected" : "VFX/overlay_source");
                if (overlay != null) DrawMapTexture(new Rect(x - width * .6f, y - d * .6f, width * 1.2f, d * 1.2f), overlay);
            }
        }
        /// <summary>
        /// Card with three 30-pixel rows: name and role, region and troops, then status. All three
        /// share one style, and the status row is switched to the secondary colour after the first
        /// two are drawn.
        /// </summary>
        void DrawAtlasCompactBattleParty(Rect rect, bool attacking, int player, string playerName, string region, int troops, string status) {
            Fill(rect, V1Theme.CardBg); DrawRectOutline(rect, V1Theme.BrassEdge, 1.2f);
            Texture2D identity = AtlasGraphics.Identity(PlayerColorIndex(player));
            if (identity != null) GUI.DrawTexture(new Rect(rect.x + 12, rect.y + 5, 27, 27), identity, ScaleMode.ScaleToFit, true);
            // The 18-point name size goes through GameplayLayout.EnsureMinPhysicalFontSize with
            // the current layout scale and 12f.
            int nameSize = GameplayLayout.EnsureMinPhysicalFontSize(18, GameplayLayout.CurrentScale, 12f);
            GUIStyle s = new GUIStyle(v1Body) { font = AtlasGraphics.BodyFont, fontSize = nameSize, fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleLeft, wordWrap = false, clipping = TextClipping.Clip, padding = new RectOffset(0,0,0,0) };
            s.normal.textColor = V1Theme.TextPrimary;
            AtlasGraphics.Label(new Rect(rect.x + 46, rect.y + 2, rect.width - 60, 30), playerName + (attacking ? " · Saldıran" : " · Savunan"), s);
            AtlasGraphics.Label(new Rect(rect.x + 14, rect.y + 33, rect.width - 28, 30), region + " · " + troops + " asker", s);
            s.normal.textColor = V1Theme.TextSecondary;
            AtlasGraphics.Label(new Rect(rect.x + 14, rect.y + 64, rect.width - 28, 30), status, s);
        }
        void DrawAtlasTopBar(float w) {
            Fill(new Rect(0, 0, w, 104), V1Theme.PanelMain);
            MatchState s = model.State;
            GUIStyle title = new GUIStyle(v1Heading) { font = AtlasGraphics.HeadingFont, fontSize = 22, fontStyle = FontStyle.Normal, wordWrap = false };
            // Once a winner exists, the turn label switches to a completion message.
            string turnText = s.winner >= 0 ? "Maç tamamlandı" : "Tur " + s.turn + " · " + model.PlayerName(s.player);
            AtlasGraphics.Label(new Rect(24, 10, 440, 38), turnText, title);
            string[] names = new[] { "Yerleştir", "Saldır", "Takviye" };
            for (int i = 0; i < 3; i++) {
                Rect r = new Rect(w * .5f - 195 + i * 132, 10, 124, 36);
                // The phase enum is cast to 0–2 to match the order of `names`; no tab is
                // highlighted after the match ends.
                bool active = s.winner < 0 && (int)s.phase == i;
                GUI.Box(r, GUIContent.none, new GUIStyle(v1Panel) { normal = { background = active ? V1Theme.BtnCoralNormal : V1Theme.BtnDarkNormal } });
                GUIStyle t = new GUIStyle(v1Body) { font = AtlasGraphics.HeadingFont, fontSize = 19, alignment = TextAnchor.MiddleCenter, wordWrap = false };
                t.normal.textColor = active ? V1Theme.InsetDark : V1Theme.TextSecondary;
                AtlasGraphics.Label(r, names[i], t);
            }
            // Splits the width left after 180 pixels between two sides. Each side keeps 140 pixels
            // for its header, and the rest is shared equally by its members.
            float playerWidth = (w - 180) * .5f;
            for (int side = 0; side < 2; side++) {
                float x = 24 + side * (playerWidth + 24);
                int capturedTeam = side;
                // In team mode each side lists the players whose team equals the side index;
                // otherwise side 0 and side 1 are players 0 and 1.
                int[] members = model.IsTeamMode ? Enumerable.Range(0, model.PlayerCount).Where(p => model.Team(p) == capturedTeam).ToArray() : new[] { side };
                string headerName = model.IsTeamMode ? model.TeamName(side) : (side == 0 ? "Senin tarafın" : "Rakip");
                GUIStyle h = new GUIStyle(v1Small) { font = AtlasGraphics.HeadingFont, fontSize = 16, wordWrap = true };
                AtlasGraphics.Label(new Rect(x, 55, 132, 44), headerName, h);
                float slotWidth = (playerWidth - 140) / Mathf.Max(1, members.Length);
                for (int idx = 0; idx < members.Length; idx++) {
                    int p = members[idx];
                    // Indices outside the player range are skipped rather than drawn.
                    if (p < 0 || p >= model.PlayerCount) continue;
                    Rect rect = new Rect(x + 140 + idx * slotWidth, 55, slotWidth - 8, 42);
                    bool active = s.winner < 0 && s.player == p;
                    Fill(rect, active ? V1Theme.CardBg : V1Theme.PanelMain);
                    Texture2D identity = AtlasGraphics.Identity(PlayerColorIndex(p));
                    if (identity != null) GUI.DrawTexture(new Rect(rect.x + 3, rect.y + 5, 30, 30), identity, ScaleMode.ScaleToFit, true);
                    string text = model.PlayerName(p) + (model.IsEliminated(p) ? " · Elendi" : " · " + PlayerTotalTroops(p));
                    GUIStyle ps = new GUIStyle(v1Body) { fontSize = 18, fontStyle = FontStyle.Normal, wordWrap = false, alignment = TextAnchor.MiddleLeft, clipping = TextClipping.Clip };
                    ps.normal.textColor = active ? V1Theme.TextPrimary : V1Theme.TextSecondary;
                    AtlasGraphics.Label(new Rect(rect.x + 40, rect.y, rect.width - 43, 42), text, ps);
                    // Clicking a player slot posts a summary notification and consumes the mouse
                    // event so it does not reach the map.
                    if (Event.current.type == EventType.MouseDown && rect.Contains(Event.current.mousePosition)) { Notify(model.PlayerName(p) + " · " + model.Owned(p) + " bölge · " + PlayerTotalTroops(p) + " asker"); Event.current.Use(); }
                }
            }
            // Opening pause clears the return target, so closing the pause menu returns to the
            // map.
            if (V1Button(GameplayLayout.GetMenuButtonRect(w), "Menü", v1BtnDark)) { PlayCue(GameCue.Select); previousModal = ""; modal = "pause"; }
        }
        /// <summary>
        /// Capture-advance screen. When no advance is pending or this player does not own it, it
        /// shows a waiting message with a button that goes through `CloseModal`. Otherwise it
        /// clamps `advanceAmount`, previews both regions, and offers stepper, slider, apply and
        /// skip actions.
        /// </summary>
        void DrawAtlasCaptureAdvance() {
            float width = atlasModalSize.x, height = atlasModalSize.y;
            float pad = 28f; int font = IsMobilePlatform ? 30 : 26;
            MatchState state = model?.State;
            AtlasGraphics.Label(new Rect(pad, 12, width - pad*2, 54), "Fetih tamamlandı · askerlerini düzenle", AtlasText(font + 14, true, TextAnchor.MiddleLeft));
            if (state == null || state.advanceSource <= 0 || !OwnsCaptureAdvance) {
                AtlasGraphics.Label(new Rect(pad, 110, width - pad*2, 100), "Asker dağılımını fetheden oyuncu belirler. Güncel durum bekleniyor.", new GUIStyle(AtlasText(font, false, TextAnchor.MiddleLeft)) { wordWrap = true });
                if (AtlasAction(new Rect(pad, height - 112, width - pad*2, 88), "Haritaya dön", true, true, font)) CloseModal();
                return;
            }
            int source = state.advanceSource, target = state.advanceTarget; int maximum = Math.Max(0, model.AdvanceMaximum);
            // Clamped every frame, because the maximum can change between frames while the screen
            // is open.
            advanceAmount = Mathf.Clamp(advanceAmount, 0, maximum);
            float column = (width - pad*3) * .5f;
            AtlasGraphics.Label(new Rect(pad, 72, width - pad*2, 44), "Bu pencere sen onaylayana kadar açık kalır. Tur sonu takviye hakkın korunur.", AtlasText(font, false, TextAnchor.MiddleLeft));
            for (int i = 0; i < 2; i++) {
                int region = i == 0 ? source : target;
                Rect r = new Rect(pad + i*(column + pad), 132, column, 188);
                Fill(r, V1Theme.CardBg); Fill(new Rect(r.x, r.y, 5, r.height), i == 0 ? PlayerColor(state.player) : (Color)BattleLayout.SkillBonusGold);
                AtlasGraphics.Label(new Rect(r.x + 22, r.y + 8, column - 44, 42), i == 0 ? "KAYNAK BÖLGE" : "FETHEDİLEN BÖLGE", AtlasText(font - 3, true, TextAnchor.MiddleLeft));
                AtlasGraphics.Label(new Rect(r.x + 22, r.y + 52, column - 44, 50), model.Region(region).name, AtlasText(font + 6, true, TextAnchor.MiddleLeft));
                // Previews counts after the transfer; with 8 in the source, 3 in the target and
                // advanceAmount 3, this shows "8 → 5" and "3 → 6".
                string amountText = state.troops[region].ToString() + " → " + (state.troops[region] + (i == 0 ? -advanceAmount : advanceAmount)).ToString();
                AtlasGraphics.Label(new Rect(r.x + 22, r.y + 104, column - 44, 70), amountText + " asker", AtlasText(font + 14, true, TextAnchor.MiddleLeft));
            }

            bool enabled = CanSubmitCaptureAdvance;
            float centerX = width * .5f;
            float rowY = 348f;
            AtlasGraphics.Label(new Rect(pad, rowY, width - pad*2, 44), "Ek aktarım · en fazla " + maximum + " asker", AtlasText(font, true, TextAnchor.MiddleCenter));
            if (AtlasAction(new Rect(centerX - 300, rowY + 56, 96, 88), "−", false, enabled && advanceAmount > 0, 42)) advanceAmount--;
            Fill(new Rect(centerX - 188, rowY + 56, 240, 88), V1Theme.InsetDark);
            AtlasGraphics.Label(new Rect(centerX - 188, rowY + 56, 240, 88), "+" + advanceAmount, AtlasText(50, true, TextAnchor.MiddleCenter));
            if (AtlasAction(new Rect(centerX + 68, rowY + 56, 96, 88), "+", false, enabled && advanceAmount < maximum, 42)) advanceAmount++;
            if (AtlasAction(new Rect(centerX + 180, rowY + 56, 180, 88), "Tümü", false, enabled && maximum > advanceAmount, font + 4)) advanceAmount = maximum;
            GUIStyle safeSlider = new GUIStyle(GUI.skin.horizontalSlider) { fixedHeight = 24 }; GUIStyle safeThumb = new GUIStyle(GUI.skin.horizontalSliderThumb) { fixedHeight = 48, fixedWidth = 48 };
            // GUI.enabled is saved and restored so disabling the slider does not disable the
            // controls drawn after it.
            bool sliderEnabled = GUI.enabled; GUI.enabled = sliderEnabled && enabled && maximum > 0;
            // The slider range uses at least 1 to avoid an empty range. The result is rounded and
            // clamped back, so with maximum 0 it stays 0.
            advanceAmount = Mathf.RoundToInt(GUI.HorizontalSlider(new Rect(pad + 32, 520, width - pad*2 - 64, 48), advanceAmount, 0, Math.Max(1, maximum), safeSlider, safeThumb)); advanceAmount = Mathf.Clamp(advanceAmount, 0, maximum);
            GUI.enabled = sliderEnabled;
            // Message priority: a pending server move first, then disconnect or reconnect, then a
            // zero maximum, else the default rule.
            string warning = HasPendingOnlineMove ? "Aktarım sunucuda onaylanıyor… Seçimin korunuyor." : (isOnlineDisconnected || isReconnecting ? "Bağlantı bekleniyor. Seçimin korunuyor; onay gelmeden asker düşülmez." : (maximum == 0 ? "Hedef asker sınırında. Mevcut dağılımı onaylayarak devam edebilirsin." : "Kaynakta en az 1 asker kalır. Ek aktarımı yalnızca sen onaylayabilirsin."));
            AtlasGraphics.Label(new Rect(pad, 590, width - pad*2, 70), warning, new GUIStyle(AtlasText(font, false, TextAnchor.MiddleLeft)) { wordWrap = true, alignment = TextAnchor.MiddleCenter });
            Rect apply = new Rect(pad, height - 112, column, 88);
            if (AtlasAction(apply, HasPendingOnlineMove ? "Onay bekleniyor…" : (advanceAmount > 0 ? advanceAmount + " ek asker aktar" : "Dağılımı onayla"), true, enabled, font + 4)) CompleteCaptureAdvance(advanceAmount);
            if (AtlasAction(new Rect(pad + column + pad, height - 112, column, 88), "Ek asker taşımadan devam", false, enabled, font)) CompleteCaptureAdvance(0);
            // Enter submits the current amount only while submission is allowed, and the key event
            // is consumed.
            if (enabled && Event.current.type == EventType.KeyDown && (Event.current.keyCode == KeyCode.Return || Event.current.keyCode == KeyCode.KeypadEnter)) { Event.current.Use(); CompleteCaptureAdvance(advanceAmount); }
        }
        /// <summary>
        /// Builds a new text style on each call, falling back to `label` when `v1Body` is null. It
        /// uses no padding and truncates overflow with an ellipsis.
        /// </summary>
        GUIStyle AtlasText(int size, bool strong = false, TextAnchor anchor = TextAnchor.MiddleLeft) => new GUIStyle(v1Body ?? label) { font = strong ? AtlasGraphics.HeadingFont : AtlasGraphics.BodyFont, fontSize = size, fontStyle = FontStyle.Normal, alignment = anchor, wordWrap = false, clipping = TextClipping.Ellipsis, padding = new RectOffset(0,0,0,0), normal = { textColor = V1Theme.TextPrimary } };
        /// <summary>
        /// Coral style for primary actions, dark style otherwise; `enabled` is passed to V1Button.
        /// </summary>
        bool AtlasAction(Rect rect, string text, bool primary = false, bool enabled = true, int font = 25) {
            GUIStyle style = new GUIStyle(primary ? v1BtnCoral : v1BtnDark) { font = AtlasGraphics.HeadingFont, fontStyle = FontStyle.Normal, fontSize = font, wordWrap = true, padding = new RectOffset(10,10,4,4) };
            return V1Button(rect, text, style, enabled);
        }

        /// <summary>
        /// Returns false when the caller should draw its own fallback die. On events other than
        /// Repaint it returns true without drawing. Any exception sets `atlasDiceFailed` for good,
        /// so every later call returns false at once.
        /// </summary>
        bool DrawAtlas3DDie(Rect rect, int face, bool attacking, bool rolling, int slot) {
            if (atlasDiceFailed || !AtlasDiceStage.Supported) return false;
            if (Event.current.type != EventType.Repaint) return true;
            try {
                if (atlasDiceStage == null) atlasDiceStage = new AtlasDiceStage();
                // The face animates only while rolling and, during a battle, only until 0.24
                // before the reveal time.
                bool animateFace = rolling && (battle == null || battleRevealAt - PresentationTime > 0.24f);
                // Reduced motion or a finished roll makes the die settle at once.
                bool instant = (preferences != null && preferences.reducedMotion) || !rolling;
                // In play mode the stage is asked through Request; outside play mode it renders
                // directly.
                Texture texture = Application.isPlaying ? atlasDiceStage.Request(slot, attacking, face, animateFace, instant, PresentationTime) : atlasDiceStage.Render(slot, attacking, face, animateFace, instant, PresentationTime);
                if (texture == null) return false;
                GUI.DrawTexture(rect, texture, ScaleMode.ScaleToFit, true);
                return true;
            } catch (Exception exception) { atlasDiceFailed = true; atlasDiceStage?.Dispose(); atlasDiceStage = null; Debug.LogWarning("Atlas 3D dice fallback: " + exception.Message); return false; }
        }

        /// <summary>
        /// Builds the bonus line for the attacking or defending side. It reports no bonus when that
        /// side's skill was not applied or earned nothing. The "6 sınırı" note is added when less
        /// was applied than earned, e.g. earned 2, raw 5, final 6, applied 1 gives "BONUS +2 · 5 →
        /// 6 · 6 sınırı".
        /// </summary>
        public static string BattleBonusDescription(Battle value, bool attack) {
            if (value == null) return "Sonuç bekleniyor";
            int earned = attack ? value.attackBonusEarned : value.defenseBonusEarned; int apply = attack ? value.attackBonusApplied : value.defenseBonusApplied; int raw = attack ? value.attackBoostedDieRaw : value.defenseBoostedDieRaw; int final = attack ? value.attackBoostedDieFinal : value.defenseBoostedDieFinal;
            if (!(attack ? value.attackSkillApplied : value.defenseSkillApplied) || earned <= 0) return "Zamanlama bonusu yok · +0";
            return "BONUS +" + earned + "  ·  " + raw + " → " + final + (apply < earned ? "  ·  6 sınırı" : "");
        }

        /// <summary>
        /// Picks one explanation in priority order: no battle yet, an attack bonus die left out of
        /// the top two, an applied attack skill (split on whether it changed the outcome), then the
        /// general pairing rule.
        /// </summary>
        public static string BattleBonusEffect(Battle value) {
            if (value == null) return "Eşit zar geldiğinde savunan kazanır.";
            if (value.attackBonusUncompared) return "Bonuslu saldırı zarı ilk ikiye girmedi; bu atışın kayıplarını etkilemedi.";
            if (value.attackSkillApplied) return value.attackBonusAlteredOutcome ? "Saldırı bonusu kayıp sonucunu değiştirdi. Eşitlik savunanın lehinedir." : "Saldırı bonusu uygulandı; kayıp sonucunu değiştirmedi. Eşitlik savunana aittir.";
            return "En yüksek zarlar eşleşir. Eşitlik savunanın lehinedir.";
        }
    }
}
