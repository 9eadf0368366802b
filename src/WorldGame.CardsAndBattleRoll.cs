/*
 * Draws the income overview and the card hand as immediate-mode GUI panels, and resolves battle
 * rolls. DrawIncome reads the model's income breakdown and continent table for whichever side
 * `incomeViewer` picks. DrawCards keeps `cardSelection` as a set of hand indices. That set feeds
 * `ValidCardSet`, `FindCardSet` and either a local `TradeCards` call or an online TradeCards
 * command. ExecuteBattleRoll turns timing-meter grades and combat cards into bonuses for
 * `model.Attack`. Locally it runs in two passes when the defender is human, and
 * `pendingAttackerCardBonus` carries the attacker's card value between them; online it only sends
 * inputs. StartBotAttackAgainstHuman prepares state so that the human defender's pass of
 * ExecuteBattleRoll finishes a bot's attack.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using BraleMex.Online;

namespace BraleMex
{
    public partial class WorldGame : MonoBehaviour
    {
        /// <summary>
        /// The two side buttons only switch `incomeViewer` between 0 and 1; nothing else changes.
        /// The breakdown comes straight from `model.Income` for that side, and only the total is
        /// tinted in that side's colour. GUI.color is saved and restored so the tint does not leak
        /// into later labels. Once `winner` is set, the note changes to say no more income is
        /// granted and the figures only describe held territory.
        /// </summary>
        private void DrawIncome() { if (Button(new Rect(28, 94, 170, 44), "Kırmızı" + (incomeViewer==0 ? " · seçili":""), true)) incomeViewer=0; if(Button(new Rect(208,94,170,44),"Mavi" + (incomeViewer==1 ? " · seçili":""),true))incomeViewer=1; if(Button(new Rect(570,94,202,44),"Maç özeti",true)) modal="overview"; ArmyIncome i=model.Income(incomeViewer); Color c=PlayerColor(incomeViewer); Fill(new Rect(28,151,744,65),new Color32(11,40,52,255)); AtlasGraphics.Label(new Rect(40,160,245,54),i.owned+" bölge / 3\n"+i.territory+" bölge payı (en az 3)",label); AtlasGraphics.Label(new Rect(300,160,230,54),"+ "+i.continents+"\nkıta bonusu",label); Color old=GUI.color; GUI.color=c; AtlasGraphics.Label(new Rect(555,158,205,56),"= "+i.Total+" asker",heading); GUI.color=old; AtlasGraphics.Label(new Rect(28,224,744,42),model.State.winner>=0?"Maç sona erdi. Artık yeni asker geliri verilmez.\nTablo, elde tutulan bölgelerin gelir hesabını gösterir.":"Bu bölgeler korunursa kendi turu başlarken alacağı asker.\nKart takası ayrıca eklenir; bu ekran yeni asker vermez.",small); AtlasGraphics.Label(new Rect(28,275,230,26),"KITA",small); AtlasGraphics.Label(new Rect(270,275,95,26),"Kırmızı",small); AtlasGraphics.Label(new Rect(374,275,95,26),"Mavi",small); AtlasGraphics.Label(new Rect(478,275,85,26),"Bonus",small); AtlasGraphics.Label(new Rect(574,275,198,26),"Hâkimiyet",small);
            // Each continent row sits 38 pixels below the last, starting at y 305, so row 2 sits
            // at y 381, and rows alternate two fills. A negative Owner means the continent is
            // shared. Otherwise the label names the owner: by player name in team mode, else as
            // red or blue for owner 0 or 1. The footer shows the current player's remaining
            // placement `reserve` only during the Draft phase.
            ContinentControl[] rows=model.Continents(); for(int n=0;n<rows.Length;n++){ContinentControl r=rows[n];float y=305+n*38;Fill(new Rect(28,y,744,35),n%2==0?new Color32(14,46,58,255):new Color32(18,51,64,255));AtlasGraphics.Label(new Rect(38,y+2,222,30),r.name,label);AtlasGraphics.Label(new Rect(270,y+2,95,30),r.red+" / "+r.total,small);AtlasGraphics.Label(new Rect(374,y+2,95,30),r.blue+" / "+r.total,small);AtlasGraphics.Label(new Rect(478,y+2,85,30),"+"+r.bonus,small);Color old2=GUI.color;if(r.Owner>=0)GUI.color=Color.Lerp(PlayerColor(r.Owner),Color.white,.2f);AtlasGraphics.Label(new Rect(574,y+2,188,30),r.Owner<0?"Paylaşılıyor":model.IsTeamMode?model.PlayerName(r.Owner)+" alır":r.Owner==0?"Kırmızı alır":"Mavi alır",small);GUI.color=old2;} AtlasGraphics.Label(new Rect(28,537,744,25),model.State.winner>=0?"Maç tamamlandı.":model.State.phase==Phase.Draft?"Şu an "+(model.IsTeamMode?model.PlayerName(model.State.player):model.State.player==0?"kırmızının":"mavinin")+" kalan yerleştirme hakkı: "+model.State.reserve:"Bu aşamada asker geliri verilmez; yalnız tur başında hesaplanır.",small); }

        /// <summary>
        /// Starts a fresh local match and gives red five cards of types 0, 1, 2, 0, 1. It then
        /// preselects hand indices 0, 1 and 2, one card of each type, which the panel's rule text
        /// describes as a tradeable set. Five cards also push DrawCards into its list layout.
        /// </summary>
        public void PreviewCards() { model.NewMatch(false, true, 0, 0, null, null); model.State.redCards.AddRange(new[] { 0, 1, 2, 0, 1 }); OpenCards(); cardSelection.UnionWith(new[] { 0, 1, 2 }); }
        /// <summary>
        /// Exactly one of four views draws the body: inspection when `cardInspectIndex` points into
        /// the hand, else an empty notice, else a two-column list or a one-row grid. The selection
        /// footer and trade button are drawn below whichever view is shown.
        /// </summary>
        private void DrawCards() {
            List<int> hand = model.Hand(cardViewer);
            // Offline this is always true. Online it is true only when the viewed hand belongs to
            // the local player. It only picks which footer note appears when acting is not
            // allowed.
            bool canUse = !isOnlineMatch || (OnlineManager.Instance != null && OnlineManager.Instance.MyPlayerIndex == cardViewer);
            // Gates the trade button. It requires the viewed player's own turn, the Draft phase
            // and no winner. Online it also needs our turn, no move awaiting confirmation, and a
            // live connection that is not reconnecting.
            bool canAct = model.State.player == cardViewer && model.State.phase == Phase.Draft && model.State.winner < 0 && (!isOnlineMatch || (IsOnlineMyTurn() && !HasPendingOnlineMove && !isOnlineDisconnected && !isReconnecting));
            
            // Active cards summary header
            GUIStyle cHeader = new GUIStyle(v1Heading ?? heading) { fontSize = 18, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
            cHeader.normal.textColor = V1Theme.ActiveGold;
            // `NextCardBonus` is read again for the trade button label, so both show the same
            // value within a frame.
            string headerText = "KARTLARIM (" + hand.Count + " Kart) · Sonraki Takas: +" + model.NextCardBonus + " Asker";
            AtlasGraphics.Label(new Rect(28, 80, 744, 28), headerText, cHeader);
            
            GUIStyle cInfo = new GUIStyle(v1Small ?? small) { fontSize = 13, alignment = TextAnchor.MiddleLeft, wordWrap = true };
            cInfo.normal.textColor = V1Theme.TextSecondary;
            string infoMsg = "Kural: 3 aynı tür (3 Piyade, 3 Süvari veya 3 Topçu) veya her türden bir kart (1 Piyade + 1 Süvari + 1 Topçu) takas edilebilir.";
            // When `MustTrade` holds, a second line warns that a trade is required before
            // attacking.
            if (model.MustTrade) { infoMsg += "\n⚠ 5 kartın var! Saldırıya geçmeden önce takas yapmak zorunludur."; }
            AtlasGraphics.Label(new Rect(28, 110, 744, 38), infoMsg, cInfo);
            
            // Card values 0, 1 and 2 index these names and the descriptions below. Any other value
            // falls back to a generic label with the raw number.
            string[] type = { "PİYADE", "SÜVARİ", "TOPÇU" };
            string[] desc = {
                "Piyade Kartı: 3 Piyade veya her türden 1 kart seçerek takas edebilirsin.",
                "Süvari Kartı: 3 Süvari veya her türden 1 kart seçerek takas edebilirsin.",
                "Topçu Kartı: 3 Topçu veya her türden 1 kart seçerek takas edebilirsin."
            };

            // --- CARD INSPECTION VIEW ---
            if (cardInspectIndex >= 0 && cardInspectIndex < hand.Count) {
                // Inspection takes priority over the other views. If the hand shrinks so that the
                // index no longer fits, this view is skipped, but `cardInspectIndex` keeps its
                // value.
                Rect insRect = new Rect(28, 154, 744, 250);
                Fill(insRect, new Color32(11, 41, 51, 255));
                DrawRectOutline(insRect, V1Theme.ActiveGold, 2f);
                
                int cType = hand[cardInspectIndex];
                // A card value outside 0..2 shows as its number, so an unknown type still renders.
                string cName = (cType >= 0 && cType < type.Length) ? type[cType] : "TÜR " + cType;
                
                GUIStyle insTitle = new GUIStyle(v1Heading ?? heading) { fontSize = 22, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
                insTitle.normal.textColor = V1Theme.ActiveGold;
                AtlasGraphics.Label(new Rect(48, 166, 400, 32), cName + " · Kart Ayrıntısı", insTitle);
                
                // Draw large card image if available
                if (cardImages != null && cType >= 0 && cType < cardImages.Length && cardImages[cType] != null) {
                    // The artwork is drawn only when the image array exists and has a non-null
                    // slot for this type; otherwise the area stays blank.
                    GUI.DrawTexture(new Rect(48, 206, 150, 180), cardImages[cType], ScaleMode.ScaleToFit, true);
                }
                
                GUIStyle insDesc = new GUIStyle(v1Body ?? label) { fontSize = 15, alignment = TextAnchor.MiddleLeft, wordWrap = true };
                insDesc.normal.textColor = V1Theme.TextPrimary;
                // Unknown types get an empty description, leaving only the shared note about
                // earning a card after a conquest.
                string descText = (cType >= 0 && cType < desc.Length) ? desc[cType] : "";
                AtlasGraphics.Label(new Rect(220, 210, 480, 80), descText + "\n\nBir bölge fethettiğinde turun sonunda 1 kart kazanırsın.", insDesc);
                
                // Selection stores hand positions, not card types. Two cards of the same type
                // remain separately selectable.
                bool isSel = cardSelection.Contains(cardInspectIndex);
                if (Button(new Rect(220, 310, 200, 46), isSel ? "✓ Seçildi (Kaldır)" : "Bu Kartı Seç", true)) {
                    if (isSel) {
                        cardSelection.Remove(cardInspectIndex);
                    }
                    else {
                        // Selection is capped at three. A fourth pick is refused with a notice
                        // rather than replacing an earlier one.
                        if (cardSelection.Count < 3) {
                            cardSelection.Add(cardInspectIndex);
                        }
                        else {
                            Notify("Takas için tam 3 kart seç.");
                        }
                    }
                }
                if (Button(new Rect(440, 310, 180, 46), "Geri Dön", true)) {
                    // Setting -1 returns to the list or grid on the next frame.
                    cardInspectIndex = -1;
                }
            }
            // --- EMPTY CARDS VIEW ---
            else if (hand.Count == 0) {
                // This branch is reached only when there is no inspection target and the hand is
                // empty.
                Rect emptyRect = new Rect(28, 154, 744, 250);
                Fill(emptyRect, new Color32(11, 41, 51, 240));
                DrawRectOutline(emptyRect, new Color32(59, 91, 97, 255), 1f);
                GUIStyle emptyStyle = new GUIStyle(v1Body ?? label) { fontSize = 16, alignment = TextAnchor.MiddleCenter };
                emptyStyle.normal.textColor = GameplayLayout.TextMuted;
                AtlasGraphics.Label(emptyRect, "Henüz kartın yok.\nBir veya daha fazla bölge fethettiğin turun sonunda 1 kart kazanırsın.", emptyStyle);
            }
            // --- LIST VIEW (Compact List vs Scrollview Grid) ---
            else if (hand.Count >= 5 || Screen.width < 900 || Application.isMobilePlatform || forceMobileCardLayout) {
                // The list layout is chosen for five or more cards, screens narrower than 900
                // pixels, mobile platforms, or when `forceMobileCardLayout` is set. It uses two
                // 356-wide columns.
                int cols = 2;
                float cardW = 356f;
                // Button height and font size are raised through GameplayLayout so that they stay
                // usable at the current scale.
                float qBtnH = GameplayLayout.EnsureMinPhysicalTouch(48f, GameplayLayout.CurrentScale, 44f);
                int qFontSize = GameplayLayout.EnsureMinPhysicalFontSize(14, GameplayLayout.CurrentScale, 13f);
                float qHeaderH = Mathf.Max(22f, qFontSize * 1.25f + 4f);
                // Card height is the header, plus a button, plus 20 pixels of padding, but never
                // below 96. With font 14 the header is max(22, 21.5) = 22. If the button height
                // stays 48, that gives 22 + 48 + 20 = 90, so the height becomes 96.
                float qCardH = Mathf.Max(96f, qHeaderH + qBtnH + 20f);
                float qGapX = 12f;
                float qGapY = 8f;
                
                // This is ceiling division for two columns: 5 cards give (5 + 1) / 2 = 3 rows.
                int rows = (hand.Count + cols - 1) / cols;
                // Content height is at least the 256-pixel viewport. Three rows of 96 plus 8 give
                // 312, so the list scrolls.
                float cViewH = Mathf.Max(256f, rows * (qCardH + qGapY));
                
                // The vertical scrollbar is forced visible. The content width of 724 leaves room
                // for it inside the 744 viewport.
                cardScrollPos = GUI.BeginScrollView(new Rect(28, 154, 744, 256), cardScrollPos, new Rect(0, 0, 724, cViewH), false, true);
                for (int k = 0; k < hand.Count; k++) {
                    int colIdx = k % cols;
                    int rowIdx = k / cols;
                    
                    // Positions are relative to the scroll view. With 96-high cards, k = 3 lands
                    // in column 1, row 1, at x = 368 and y = 104.
                    Rect cardBounds = new Rect(colIdx * (cardW + qGapX), rowIdx * (qCardH + qGapY), cardW, qCardH);
                    // The selected state is read before the buttons run, so a click shows its new
                    // outline on the next frame.
                    bool isSelected = cardSelection.Contains(k);
                    
                    Fill(cardBounds, new Color32(14, 40, 52, 255));
                    if (isSelected) {
                        DrawRectOutline(cardBounds, V1Theme.ActiveGold, 2.5f);
                        Rect checkRect = new Rect(cardBounds.xMax - 28, cardBounds.y + 6, 22, 22);
                        Fill(checkRect, V1Theme.ActiveGold);
                        GUIStyle sTick = new GUIStyle(v1Small ?? small) { fontSize = 14, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
                        sTick.normal.textColor = Color.black;
                        AtlasGraphics.Label(checkRect, "✓", sTick);
                    }
                    else {
                        DrawRectOutline(cardBounds, new Color32(59, 91, 97, 255), 1.2f);
                    }
                    
                    int cType = hand[k];
                    string typeName = (cType >= 0 && cType < type.Length) ? type[cType] : "Tür " + cType;
                    
                    if (cardImages != null && cType >= 0 && cType < cardImages.Length && cardImages[cType] != null) {
                        GUI.DrawTexture(new Rect(cardBounds.x + 8, cardBounds.y + 8, 54, 80), cardImages[cType], ScaleMode.ScaleToFit, true);
                    }
                    
                    GUIStyle qIconStyle = new GUIStyle(v1Heading ?? heading) {
                        fontSize = qFontSize,
                        fontStyle = FontStyle.Bold,
                        alignment = TextAnchor.MiddleLeft
                    };
                    qIconStyle.normal.textColor = isSelected ? V1Theme.ActiveGold : V1Theme.TextPrimary;
                    AtlasGraphics.Label(new Rect(cardBounds.x + 68, cardBounds.y + 6, cardBounds.width - 100, qHeaderH), typeName, qIconStyle);
                    
                    // Both buttons sit just below the header and share the measured button height.
                    // The select button stretches over the rest of the card width.
                    Rect detailsBtn = new Rect(cardBounds.x + 68, cardBounds.y + 8 + qHeaderH, 100, qBtnH);
                    if (Button(detailsBtn, "🔍 İncele", true)) {
                        cardInspectIndex = k;
                    }
                    
                    Rect selectBtn = new Rect(cardBounds.x + 174, cardBounds.y + 8 + qHeaderH, cardBounds.width - 182, qBtnH);
                    if (Button(selectBtn, isSelected ? "✓ Seçili" : "Seç", true)) {
                        if (isSelected) {
                            cardSelection.Remove(k);
                        }
                        else {
                            if (cardSelection.Count < 3) {
                                cardSelection.Add(k);
                            }
                            else {
                                Notify("Takas için tam 3 kart seç.");
                            }
                        }
                    }
                }
                GUI.EndScrollView();
            }
            // --- GRID VIEW (Desktop) ---
            else {
                // The desktop grid lays cards in a single horizontal row of fixed 148 by 240 cards
                // with 16-pixel gaps.
                int cardW = 148;
                int cardH = 240;
                int gap = 16;
                // Content width is at least the viewport. Four cards need 4 × 164 = 656, so the
                // width stays 744 and nothing scrolls; six cards need 984 and scroll sideways.
                float contentW = Mathf.Max(744f, hand.Count * (cardW + gap));
                
                // Neither scrollbar is forced here. A horizontal bar appears only when the content
                // is wider than 744.
                cardScrollPos = GUI.BeginScrollView(new Rect(28, 154, 744, 256), cardScrollPos, new Rect(0, 0, contentW, 240), false, false);
                for (int k = 0; k < hand.Count; k++) {
                    Rect cardBounds = new Rect(k * (cardW + gap), 0, cardW, cardH);
                    bool isSelected = cardSelection.Contains(k);
                    
                    Fill(cardBounds, new Color32(14, 40, 52, 255));
                    if (isSelected) {
                        DrawRectOutline(cardBounds, V1Theme.ActiveGold, 2.5f);
                        Rect checkRect = new Rect(cardBounds.xMax - 26, cardBounds.y + 4, 22, 22);
                        Fill(checkRect, V1Theme.ActiveGold);
                        GUIStyle sTick = new GUIStyle(v1Small ?? small) { fontSize = 14, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
                        sTick.normal.textColor = Color.black;
                        AtlasGraphics.Label(checkRect, "✓", sTick);
                    }
                    else {
                        DrawRectOutline(cardBounds, new Color32(59, 91, 97, 255), 1.2f);
                    }
                    
                    int cType = hand[k];
                    string typeName = (cType >= 0 && cType < type.Length) ? type[cType] : "Tür " + cType;
                    
                    // The title font is recomputed for each card but depends only on the current
                    // scale.
                    int dFontSize = GameplayLayout.EnsureMinPhysicalFontSize(13, GameplayLayout.CurrentScale, 13f);
                    GUIStyle titleStyle = new GUIStyle(v1Heading ?? heading) {
                        fontSize = dFontSize,
                        fontStyle = FontStyle.Bold,
                        alignment = TextAnchor.MiddleCenter
                    };
                    titleStyle.normal.textColor = isSelected ? V1Theme.ActiveGold : V1Theme.TextPrimary;
                    AtlasGraphics.Label(new Rect(cardBounds.x + 4, cardBounds.y + 6, cardBounds.width - 32, 20), typeName, titleStyle);
                    
                    if (cardImages != null && cType >= 0 && cType < cardImages.Length && cardImages[cType] != null) {
                        GUI.DrawTexture(new Rect(cardBounds.x + 10, cardBounds.y + 30, cardBounds.width - 20, 116), cardImages[cType], ScaleMode.ScaleToFit, true);
                    }
                    
                    Rect detailsBtn = new Rect(cardBounds.x + 6, cardBounds.y + 150, cardBounds.width - 12, 34);
                    if (Button(detailsBtn, "🔍 İncele", true)) {
                        cardInspectIndex = k;
                    }
                    
                    // The select button uses the same toggle and three-card cap as the list and
                    // inspection views.
                    Rect selectBtn = new Rect(cardBounds.x + 6, cardBounds.y + 188, cardBounds.width - 12, 46);
                    if (Button(selectBtn, isSelected ? "✓ Seçili" : "Seç", true)) {
                        if (isSelected) {
                            cardSelection.Remove(k);
                        }
                        else {
                            if (cardSelection.Count < 3) {
                                cardSelection.Add(k);
                            }
                            else {
                                Notify("Takas için tam 3 kart seç.");
                            }
                        }
                    }
                }
                GUI.EndScrollView();
            }
            
            // Trade Confirm Footer
            bool valid = model.ValidCardSet(cardSelection.ToArray(), cardViewer);
            // `valid` is computed before this footer is drawn, and it also gates the trade button
            // further down.
            Rect footerRect = new Rect(28, 418, 744, 46);
            Fill(footerRect, new Color32(10, 34, 44, 255));
            DrawRectOutline(footerRect, new Color32(59, 91, 97, 255), 1f);
            
            int fFontSize = GameplayLayout.EnsureMinPhysicalFontSize(14, GameplayLayout.CurrentScale, 13f);
            GUIStyle fStatus = new GUIStyle(v1Body ?? label) { fontSize = fFontSize, alignment = TextAnchor.MiddleLeft };
            // Green or red appears only at exactly three selected cards. With fewer, the status
            // stays neutral, because validity is not shown for partial picks.
            fStatus.normal.textColor = cardSelection.Count == 3 ? (valid ? new Color32(100, 230, 150, 255) : new Color32(235, 95, 75, 255)) : V1Theme.TextSecondary;
            
            string statusText = cardSelection.Count + " / 3 seçildi";
            if (cardSelection.Count == 3) {
                statusText += valid ? " · ✓ Geçerli üçlü!" : " · ✕ Bu üçlü takas edilemez";
            }
            else {
                statusText += " · Takas için 3 kart seç";
            }
            AtlasGraphics.Label(new Rect(40, 424, 420, 34), statusText, fStatus);
            
            // `FindCardSet` yields the indices of a valid set or null. A null result disables the
            // button, and a click replaces the whole selection.
            int[] suggestedSet = model.FindCardSet(cardViewer);
            if (Button(new Rect(480, 422, 280, 38), "Uygun üçlüyü seç", suggestedSet != null)) {
                cardSelection.Clear();
                cardSelection.UnionWith(suggestedSet);
            }
            
            string tBtnText = "3 kartı takas et · +" + model.NextCardBonus + " asker";
            // While an online trade awaits server confirmation, the button shows a waiting label
            // and `confirmTrade` keeps it disabled.
            if (isOnlineMatch && HasPendingOnlineMove) {
                tBtnText = "ONAY BEKLENİYOR…";
            }
            // Trading needs `canAct`, a valid triple, and no unconfirmed online move.
            bool confirmTrade = canAct && valid && !(isOnlineMatch && HasPendingOnlineMove);
            if (Button(new Rect(28, 472, 744, 52), tBtnText, confirmTrade)) {
                if (isOnlineMatch) {
                    if (OnlineManager.Instance != null) {
                        // Online, only a TradeCards command with the selected indices is sent;
                        // source and target are -1. The selection and the panel stay as they are
                        // until the server responds.
                        SendOnlineMove(CommandType.TradeCards, -1, -1, 0, cardSelection.ToArray());
                    }
                    Notify("Takas isteği sunucuya iletildi. Onay bekleniyor…");
                }
                else {
                    // Locally the trade runs through Action. Selection is cleared, the modal
                    // closed and the cue played only when Action reports success, so a failed
                    // trade keeps the panel open with its selection.
                    if (Action(() => { model.TradeCards(cardSelection.ToArray()); })) {
                        cardSelection.Clear();
                        modal = "";
                        PlayCue(GameCue.Trade);
                        Notify("Ek asker hakkını kendi bölgelerine yerleştir.");
                    }
                }
            }
            
            if (!canAct) {
                GUIStyle fNotesStyle = new GUIStyle(v1Small ?? small) { fontSize = 12, alignment = TextAnchor.MiddleLeft };
                fNotesStyle.normal.textColor = GameplayLayout.TextMuted;
                // Viewing another player's hand takes precedence over the wrong-phase explanation.
                string footerNotes = !canUse ? "Başka oyuncunun kartları görüntüleniyor." : "Takas, kendi sıranın yerleştirme aşamasında yapılır.";
                AtlasGraphics.Label(new Rect(28, 528, 744, 22), footerNotes, fNotesStyle);
            }
        }

        // Attacker's card bonus kept while a human defender takes their timing step.
        private int pendingAttackerCardBonus;

        /// <summary>
        /// Territory ids must be positive. The source and target are taken from the explicit battle
        /// fields first, then from the prepared online battle, then from the map selection. Online
        /// it only sends inputs and returns. Locally the first pass in AttackerPreRoll either
        /// resolves at once against a bot or hands off to a human defender. The second pass, in
        /// DefenderPreRoll, then calls `model.Attack`.
        /// </summary>
        public void ExecuteBattleRoll() {
            int src = battleSource > 0 ? battleSource : (activePrepareBattle != null ? activePrepareBattle.source : selected);
            int tgt = battleTarget > 0 ? battleTarget : (activePrepareBattle != null ? activePrepareBattle.target : target);
            if (src <= 0 || tgt <= 0 || model == null) { return; }
            // Offline, a pending `battle` result blocks a new roll until it is cleared elsewhere.
            if (!isOnlineMatch && battle != null) { return; }

            if (isOnlineMatch && OnlineManager.Instance != null) {
                // A non-negative `OnlinePlayerIndexOverride` replaces the manager's own index when
                // deciding whether we attack or defend.
                int myIdx = OnlinePlayerIndexOverride >= 0 ? OnlinePlayerIndexOverride : OnlineManager.Instance.MyPlayerIndex;
                
                if (isAwaitingDefense && activePrepareBattle != null && myIdx == activePrepareBattle.defender) {
                    // A positive test value replaces the measured time since the timing meter
                    // started.
                    float elapsed = DefenderElapsedSecondsForTest > 0f ? DefenderElapsedSecondsForTest : (Time.unscaledTime - timingStartTime);
                    int cardUsed = (int)activeCombatCard;
                    // The card is cleared as soon as its value is captured, so it cannot be sent
                    // again with a later input.
                    activeCombatCard = CombatCardType.None;
                    
                    SendOnlineDefenseInput(
                        activePrepareBattle.battleId,
                        chosenDefenseDice,
                        timingMeterValue,
                        timingMeterStopped,
                        elapsed,
                        cardUsed
                    );
                    
                    // Marks our defence as sent. Nothing is resolved locally; the server produces
                    // the result.
                    defenseHasCommitted = true;
                    PlayCue(GameCue.Dice);
                }
                else {
                    // The attacker of a prepared battle sends dice, meter and card. It then starts
                    // the rolling animation locally while waiting.
                    if (activePrepareBattle != null && myIdx == activePrepareBattle.attacker) {
                        float elapsed = AttackerElapsedSecondsForTest > 0f ? AttackerElapsedSecondsForTest : (Time.unscaledTime - timingStartTime);
                        int cardUsed = (int)activeCombatCard;
                        activeCombatCard = CombatCardType.None;
                        
                        SendOnlineAttackInput(
                            activePrepareBattle.battleId,
                            chosenAttackDice,
                            timingMeterValue,
                            timingMeterStopped,
                            elapsed,
                            cardUsed
                        );
                        
                        battleFlow = BattleFlowState.Rolling;
                        // Reduced motion removes the reveal delay. Otherwise a roll at time t
                        // reveals at t + 1.2 and shows its result until t + 4.7.
                        float delay = preferences != null && preferences.reducedMotion ? 0f : 1.2f;
                        battleRevealAt = Time.unscaledTime + delay;
                        battleResultUntil = battleRevealAt + 3.5f;
                        PlayCue(GameCue.Dice);
                    }
                    else {
                        // Direct fallback
                        if (model.AttackError(src, tgt) != null) { return; }
                        // This plain Attack command is sent when no prepared battle names us as
                        // attacker or defender, after the same local validity check.
                        SendOnlineMove(CommandType.Attack, src, tgt, 0, null);
                    }
                }
                // Online play never calls `model.Attack` here; outcomes come from the server.
                return;
            }

            // Invalid attacks end silently, with no state changed.
            if (model.AttackError(src, tgt) != null) { return; }

            int atkBonus = 0;
            int defBonus = 0;

            // First pass: grade the attacker's timing and consume any combat card before deciding
            // who defends.
            if (battleFlow == BattleFlowState.AttackerPreRoll) {
                float currentMultiplier = CombatSkillConfig.GetPlatformZoneMultiplier(activeCombatCard, Application.isMobilePlatform);
                // A meter that was never stopped grades 0, whatever its value.
                int rawGrade = timingMeterStopped ? CombatSkillConfig.EvaluateBonus(timingMeterValue, currentMultiplier) : 0;
                // State versions below 8 cap the grade at 1, so a grade of 2 becomes 1.
                if (model.State.version < 8) {
                    if (rawGrade > 1) { rawGrade = 1; }
                }
                attackerSkillSuccess = rawGrade > 0;
                attackerBonusEarnedLast = rawGrade;

                // The card's enum value is the bonus, and it is kept in `pendingAttackerCardBonus`
                // in case the defender's pass runs later.
                atkBonus = (int)activeCombatCard;
                pendingAttackerCardBonus = atkBonus;

                int atkOwner = model.State.owners[src];
                if (model.State.isCombatCardPrototypeMatch) {
                    if (activeCombatCard == CombatCardType.Focus &&
                        model.State.combatCardFocusStocks != null && atkOwner < model.State.combatCardFocusStocks.Length) {
                        // In prototype card matches, the owner's Focus stock drops by one but
                        // never below zero. Precision is decremented only when its stock is
                        // positive.
                        if (model.State.combatCardFocusStocks[atkOwner] > 0) { model.State.combatCardFocusStocks[atkOwner]--; }
                    } else if (activeCombatCard == CombatCardType.Precision &&
                               model.State.combatCardPrecisionStocks != null && atkOwner < model.State.combatCardPrecisionStocks.Length &&
                               model.State.combatCardPrecisionStocks[atkOwner] > 0) {
                        model.State.combatCardPrecisionStocks[atkOwner]--;
                    }
                }
                // The attacker's card is cleared here so the defender's pass starts with no card
                // chosen.
                activeCombatCard = CombatCardType.None;

                int defOwner = model.State.owners[tgt];
                // A human defender gets a fresh meter, a 15-second timeout and a default of up to
                // two dice, capped by the troops on the target. The method returns here, and the
                // next call resolves in the DefenderPreRoll branch.
                if (!model.IsBot(defOwner)) {
                    battleFlow = BattleFlowState.DefenderPreRoll;
                    timingMeterValue = 0.5f;
                    timingStartTime = Time.unscaledTime;
                    timingInitialPhase = 0f;
                    isTimingCharging = false;
                    timingMeterStopped = false;
                    battleTimeoutAt = Time.unscaledTime + 15f;
                    chosenDefenseDice = Math.Min(2, model.State.troops[tgt]);
                    Notify("Savunma Sırası: " + model.PlayerName(defOwner) + "! Savunma zarını seç ve zamanlamayı durdur.");
                    return;
                } else {
                    // A bot defender is resolved immediately from its skill roll, which counts as
                    // grade 1 or 0.
                    defenderSkillSuccess = model.BotSkillRoll(defOwner);
                    defenderBonusEarnedLast = defenderSkillSuccess ? 1 : 0;
                }
            }
            else if (battleFlow == BattleFlowState.DefenderPreRoll) {
                // Evaluate defender timing
                float currentMultiplier = CombatSkillConfig.GetPlatformZoneMultiplier(activeCombatCard, Application.isMobilePlatform);
                // Second pass: the defender's meter is graded like the attacker's, including the
                // cap for versions below 8.
                int rawGrade = timingMeterStopped ? CombatSkillConfig.EvaluateBonus(timingMeterValue, currentMultiplier) : 0;
                if (model.State.version < 8) {
                    if (rawGrade > 1) { rawGrade = 1; }
                }
                defenderSkillSuccess = rawGrade > 0;
                defenderBonusEarnedLast = rawGrade;

                defBonus = (int)activeCombatCard;
                // The attacker's card bonus saved in the first pass is restored and then zeroed,
                // so it cannot apply to a later battle.
                atkBonus = pendingAttackerCardBonus;
                pendingAttackerCardBonus = 0;

                int defOwner = model.State.owners[tgt];
                if (model.State.isCombatCardPrototypeMatch) {
                    if (activeCombatCard == CombatCardType.Focus &&
                        model.State.combatCardFocusStocks != null && defOwner < model.State.combatCardFocusStocks.Length) {
                        if (model.State.combatCardFocusStocks[defOwner] > 0) { model.State.combatCardFocusStocks[defOwner]--; }
                    } else if (activeCombatCard == CombatCardType.Precision &&
                               model.State.combatCardPrecisionStocks != null && defOwner < model.State.combatCardPrecisionStocks.Length &&
                               model.State.combatCardPrecisionStocks[defOwner] > 0) {
                        model.State.combatCardPrecisionStocks[defOwner]--;
                    }
                }
                // The defender's card is cleared after any stock deduction, just as the attacker's
                // was.
                activeCombatCard = CombatCardType.None;
            }

            // Both passes end here with dice, skill grades and card bonuses. The attacker's grade
            // is the one kept in `attackerBonusEarnedLast` from the first pass or from the bot
            // setup.
            battle = model.Attack(src, tgt, chosenAttackDice, chosenDefenseDice, attackerBonusEarnedLast, defenderBonusEarnedLast, atkBonus, defBonus);
            RecordAttackTrail(battle);
            PlayCue(GameCue.Dice);
            // Only a capture triggers the conquest banner and feedback, using the troops the
            // result reports as moved.
            if (battle.captured) {
                TriggerConquestBanner(tgt, battle.attacker, battle.moved);
                ShowFeedback(src, tgt, battle.moved, battle.attacker, battle.defender, FeedbackKind.Conquest, true);
            }
            float flowDelay = preferences != null && preferences.reducedMotion ? 0f : 1.2f;
            battleRevealAt = Time.unscaledTime + flowDelay;
            battleResultUntil = battleRevealAt + 3.5f;
            battleFlow = BattleFlowState.Rolling;
            // When a bot attacked, its attack counter advances by the rounds fought, or by 1 if
            // there is no result. Its next action waits until 0.2 seconds after the result display
            // ends.
            if (model.IsBot(model.State.owners[src])) {
                aiAttacks += battle != null ? battle.rounds : 1;
                nextAiTime = battleResultUntil + 0.2f;
            }
        }

        /// <summary>
        /// Sets up a bot's attack on a human so that it skips the attacker pass. The bot's grade
        /// comes from `BotSkillRoll`, and the human then stops the meter in DefenderPreRoll, which
        /// ExecuteBattleRoll resolves.
        /// </summary>
        private void StartBotAttackAgainstHuman(int src, int tgt) {
            if (model == null || model.AttackError(src, tgt) != null) { return; }
            battleSource = src;
            battleTarget = tgt;
            selected = src;
            target = tgt;

            int atk = model.State.owners[src];
            int def = model.State.owners[tgt];

            // The attacker uses up to three dice and must leave one troop behind. Five troops give
            // 3 dice and three troops give 2.
            chosenAttackDice = Math.Min(3, model.State.troops[src] - 1);
            chosenDefenseDice = Math.Min(2, model.State.troops[tgt]);

            attackerSkillSuccess = model.BotSkillRoll(atk);
            attackerBonusEarnedLast = attackerSkillSuccess ? 1 : 0;
            defenderSkillSuccess = false;
            defenderBonusEarnedLast = 0;
            // Zeroed so that a card bonus left over from an earlier human attack cannot be applied
            // to the bot.
            pendingAttackerCardBonus = 0;

            activeCombatCard = CombatCardType.None;
            timingMeterValue = 0.5f;
            timingStartTime = Time.unscaledTime;
            timingInitialPhase = 0f;
            isTimingCharging = false;
            timingMeterStopped = false;
            battleTimeoutAt = Time.unscaledTime + 15f;

            // Starting directly in DefenderPreRoll makes the next ExecuteBattleRoll call take the
            // defender branch.
            battleFlow = BattleFlowState.DefenderPreRoll;
            // Clearing `battle` also lifts the offline guard in ExecuteBattleRoll that returns
            // while a result is pending.
            battle = null;
            // The current modal is remembered for later, unless it is empty or already the battle
            // view.
            if (modal != "" && modal != "battle") { previousModal = modal; }
            modal = "battle";
            PlayCue(GameCue.Dice);
            Notify("Savunma Sırası: " + model.PlayerName(def) + "! " + model.PlayerName(atk) + " saldırıyor. Savunma zarını seç ve zamanlamayı durdur.");
        }
    }
}
