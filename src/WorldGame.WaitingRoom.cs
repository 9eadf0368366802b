/*
 * Draws the pre-match waiting room and a connecting overlay with Unity's immediate-mode GUI. Each
 * call re-reads the lobby from the OnlineManager singleton, so nothing about players or slots is
 * cached here. Clicks turn straight into requests on that manager: mode toggle, colour change,
 * slot switch, match start and ready toggle. When the lobby or its config is missing, both team
 * panels fall back to fixed three-row placeholders with no controls. The only state kept between
 * frames is the copy-feedback time, the start-in-progress flag, the ready-toggle flags and the
 * connecting message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;
using Unity.Services.Multiplayer;
using BraleMex.Online;
using Unity.Collections;

namespace BraleMex
{
    public partial class WorldGame : MonoBehaviour
    {
        #region Wait Room & Pregame state

        /// <summary>
        /// refX and refY are added to every OdaLayout rect and to the hand-placed rects, so the
        /// whole view shifts as one block. Drawing and click handling happen in the same pass.
        /// </summary>
        private void DrawWaitingRoomView(float refX, float refY)
        {
            var om = OnlineManager.Instance;
            var lobby = om != null ? om.CurrentLobby : null;
            // This is false whenever the lobby or its config is null, so the fallback path always
            // shows normal-mode text.
            bool isCombatCardMatch = lobby != null && lobby.config != null && lobby.config.isCombatCardPrototype;

            AtlasGraphics.Label(OdaLayout.GetLobbyBrandHeaderRect(refX, refY), "DÜNYA / BEKLEME ODASI", odaLobbyBrand);
            AtlasGraphics.Label(OdaLayout.GetLobbyTitleRect(refX, refY), "TAKIMIN HAZIR MI?", odaLobbyTitle);

            // The leave button does not leave the room. It only sets the flag that brings up the
            // confirm modal.
            if (AtlasGraphics.Button(OdaLayout.GetLobbyLeaveButtonRect(refX, refY), "Odadan ayrıl", odaLeaveBtn))
            {
                PlayCue(GameCue.Select);
                showLeaveConfirmModal = true;
            }

            // Only the host sees the toggle, and only before the match starts. Every other case
            // with a config, including the host after the start, falls to the read-only badge
            // below.
            if (om != null && om.IsHost && !om.MatchStarted && lobby != null && lobby.config != null)
            {
                Rect modeToggleRect = new Rect(refX + 850f, refY + 77f, 460f, 48f);
                string modeLabel = isCombatCardMatch ? "★ Mod: Beceri Kartları (AÇIK)" : "Mod: Beceri Kartları (KAPALI)";
                // A fresh style is built each frame from the gold or dark base, so the toggle's
                // colour follows the current mode.
                var hostModeStyle = new GUIStyle(isCombatCardMatch ? v1BtnGold : v1BtnDark) { fontSize = 15, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
                if (AtlasGraphics.Button(modeToggleRect, modeLabel, hostModeStyle))
                {
                    PlayCue(GameCue.Select);
                    // This sends the negation of the value read this frame. The label itself is
                    // always derived from lobby.config, so it shows what the config holds, not the
                    // click.
                    om.HostSetCombatCardPrototype(!isCombatCardMatch);
                }
            }
            else if (lobby != null && lobby.config != null)
            {
                Rect badgeRectModeClient = new Rect(refX + 870f, refY + 77f, 440f, 48f);
                string badgeLabel = isCombatCardMatch ? "★ MOD: BECERİ KARTLARI DENEMESİ" : "MOD: NORMAL MAÇ";
                var modeBadgeStyle = new GUIStyle(odaStatusText) { fontSize = 14, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleRight };
                modeBadgeStyle.normal.textColor = isCombatCardMatch ? MatchSetupLayout.ColorGold : MatchSetupLayout.ColorTextSecondary;
                AtlasGraphics.Label(badgeRectModeClient, badgeLabel, modeBadgeStyle);
            }

            GUI.Box(OdaLayout.GetLobbyCodePanelRect(refX, refY), GUIContent.none, odaCodePanel);
            AtlasGraphics.Label(OdaLayout.GetLobbyCodeLabelRect(refX, refY), "ODA KODU", odaCodeLabel);
            // A null RoomCode becomes an empty string, so neither the label nor the clipboard copy
            // below ever gets null.
            string roomCode = om != null ? (om.RoomCode ?? "") : "";
            AtlasGraphics.Label(OdaLayout.GetLobbyCodeTextRect(refX, refY), roomCode, odaCodeBig);

            string desc = isCombatCardMatch ? "Bu kodu arkadaşlarınla paylaş. ★ Oda Modu: Beceri Kartları Denemesi" : "Bu kodu arkadaşlarınla paylaş.";
            AtlasGraphics.Label(OdaLayout.GetLobbyCodeDescRect(refX, refY), desc, odaCodeDesc);

            string subline;
            if (lobby != null && lobby.config != null)
            {
                // Any limit of zero or below reads as unlimited. For example, maxConquestsPerTurn
                // 2 gives "2 fetih/tur", while 0 gives "Sınırsız fetih". The army limit on the
                // next line follows the same rule.
                string conqStr = lobby.config.maxConquestsPerTurn > 0 ? $"{lobby.config.maxConquestsPerTurn} fetih/tur" : "Sınırsız fetih";
                string armyStr = lobby.config.maxArmyPerTerritory > 0 ? $"{lobby.config.maxArmyPerTerritory} asker/bölge" : "Sınırsız asker";
                string modeName = isCombatCardMatch ? "★ Beceri Kartları Denemesi (1 Odak + 1 İsabet)" : "Normal Maç (Özel Kart Stoğu Yok)";
                subline = $"{modeName} · {lobby.config.HumanCount} insan + {lobby.config.BotCount} bot · {lobby.config.ActiveCount} oyuncu · {conqStr} · {armyStr}";
            }
            else
            {
                // With no config, the subline is fixed text, not derived from any lobby data.
                subline = "3 kişilik takım · Dünya haritası";
            }
            AtlasGraphics.Label(OdaLayout.GetLobbyCodeSublineRect(refX, refY), subline, odaCodeSubline);

            // The deadline uses realtimeSinceStartup, so timeScale does not affect it. A click at
            // t=10.0 shows "Kopyalandı!" until t=12.0, then the label reverts.
            string copyText = Time.realtimeSinceStartup < copyFeedbackUntil ? "Kopyalandı!" : "Kodu kopyala";
            if (AtlasGraphics.Button(OdaLayout.GetLobbyCopyButtonRect(refX, refY), copyText, odaCopyBtn))
            {
                PlayCue(GameCue.Select);
                // This writes the room code to the system clipboard, even when the code is empty.
                GUIUtility.systemCopyBuffer = roomCode;
                copyFeedbackUntil = Time.realtimeSinceStartup + 2f;
            }

            GUI.Box(OdaLayout.GetLobbyHumanPanelRect(refX, refY), GUIContent.none, odaHumanPanel);

            if (lobby != null && lobby.config != null)
            {
                // The left panel always shows team 0, whether its slots hold humans or bots.
                List<MatchSlot> humanTeamSlots = lobby.config.ActiveTeamSlots(0);
                string humanTeamTitle = lobby.config.GetEffectiveTeamName(0).ToUpperInvariant();
                AtlasGraphics.Label(OdaLayout.GetLobbyHumanHeaderRect(refX, refY), humanTeamTitle, odaTeamHeaderLeft);
                // Connected humans on team 0 are counted, and every configured team-0 bot is added
                // as always present. Two connected humans plus one bot in a three-slot team shows
                // "3 / 3 kişi".
                int humanConnectedCount = (lobby.humanSlots?.Count(s => s.isConnected && s.teamId == 0) ?? 0) + lobby.config.TeamBotCount(0);
                AtlasGraphics.Label(OdaLayout.GetLobbyHumanCountRect(refX, refY), humanConnectedCount + " / " + humanTeamSlots.Count + " kişi", odaCountText);

                // At most three rows are drawn. The break stops early when the team has fewer
                // active slots, and any slots past the third are not shown.
                for (int st = 0; st < 3; st++)
                {
                    if (st >= humanTeamSlots.Count) break;
                    MatchSlot cfgSlot = humanTeamSlots[st];
                    Rect rect = OdaLayout.GetLobbyHumanRowRect(refX, refY, st);
                    GUI.Box(rect, GUIContent.none, odaSlotRow);

                    // The swatch uses the slot's effective colour index. The click logic below
                    // treats indices as wrapping modulo 6.
                    int cIdx = lobby.config.GetEffectiveColorIndex(cfgSlot.slotId);
                    Color c = PaletteColor(cIdx);
                    Rect dotRect = new Rect(rect.x + 16, rect.y + 18, 36, 36);
                    Fill(dotRect, c);
                    DrawRectOutline(dotRect, Color.white, 1.2f);

                    GUIStyle labelStyle = new GUIStyle(v1Body) { fontSize = 14, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
                    // Colour indices 2 and 5 get a dark label. Every other index gets white.
                    labelStyle.normal.textColor = (cIdx == 2 || cIdx == 5) ? new Color(0.1f, 0.12f, 0.15f, 1f) : Color.white;
                    int pIndex = lobby.config.GetPlayerIndexForSlot(cfgSlot.slotId);
                    // The label is one-based: player index 0 shows "P1".
                    AtlasGraphics.Label(dotRect, "P" + (pIndex + 1), labelStyle);

                    // The host may recolour any slot. A player may recolour only their own human
                    // slot. Both rules hold only before the match starts.
                    bool isHostInfo = (om != null && om.IsHost && !om.MatchStarted);
                    bool isMeInfo = (cfgSlot.IsHuman && om != null && cfgSlot.slotId == om.MySlotIndex && !om.MatchStarted);
                    // Because of short-circuiting, the invisible button over the swatch exists
                    // only when recolouring is allowed. Everyone else gets no click area.
                    if ((isHostInfo || isMeInfo) && AtlasGraphics.Button(dotRect, GUIContent.none, GUIStyle.none))
                    {
                        PlayCue(GameCue.Select);
                        List<MatchSlot> allSlots = lobby.config.ActiveSlots.ToList();
                        // The candidate colour is the next index, wrapping: 5 goes to 0.
                        int nextCand = (cIdx + 1) % 6;
                        // This looks for another active slot that already holds the next colour.
                        // If one is found, the host swaps the two slots' colours, while anyone
                        // else moves on to the next free colour, or gets a notice if none is free.
                        // If no slot holds it, the colour is set directly.
                        MatchSlot targetOwner = allSlots.FirstOrDefault(s => s.slotId != cfgSlot.slotId && lobby.config.GetEffectiveColorIndex(s.slotId) == nextCand);
                        if (targetOwner != null)
                        {
                            if (isHostInfo)
                            {
                                om.SendSwapSlotColorsRequest(cfgSlot.slotId, targetOwner.slotId);
                            }
                            else
                            {
                                // Offsets 1 to 5 from the current colour are tried in order,
                                // skipping any colour held by another active slot. With cIdx 1,
                                // colour 2 taken and 3 free, the result is 3. The list is empty
                                // only when the other slots hold all five other colours.
                                List<int> freeCands = Enumerable.Range(1, 5).Select(k => (cIdx + k) % 6).Where(k => !allSlots.Any(s => s.slotId != cfgSlot.slotId && lobby.config.GetEffectiveColorIndex(s.slotId) == k)).ToList();
                                if (freeCands.Count > 0)
                                    om.SendUpdateSlotColorRequest(cfgSlot.slotId, freeCands[0]);
                                else
                                    Notify("Tüm renkler kullanımda (" + allSlots.Count + " oyuncu). Renk değişimi için oda sahibinden takas isteyin.");
                            }
                        }
                        else
                        {
                            // No other slot holds the next colour, so it is requested directly for
                            // this slot.
                            om.SendUpdateSlotColorRequest(cfgSlot.slotId, nextCand);
                        }
                    }

                    if (cfgSlot.IsHuman)
                    {
                        // Runtime slots are matched to config slots by slotIndex against slotId. A
                        // slot with no runtime entry is shown as waiting.
                        var rHS = lobby.humanSlots?.FirstOrDefault(s => s.slotIndex == cfgSlot.slotId);
                        bool isOnHS = rHS != null && rHS.isConnected;
                        // A disconnected player counts as reconnecting only while a reservation is
                        // held with seconds left. Otherwise the slot is drawn as empty.
                        bool isKopHS = rHS != null && !rHS.isConnected && rHS.hasReservation && rHS.remainingReservationSeconds > 0;
                        string pName = isOnHS ? rHS.playerName : (isKopHS ? rHS.playerName + " (Kopuk)" : "Oyuncu bekleniyor");
                        AtlasGraphics.Label(new Rect(rect.x + 60f, rect.y + 8f, 400f, 28f), pName, odaSlotName);
                        string subRole;
                        if (isOnHS)
                        {
                            // A local player who is also host reads "Sen · Oda sahibi". Other
                            // connected players are labelled by their own isHost flag.
                            if (om != null && rHS.slotIndex == om.MySlotIndex)
                                subRole = om.IsHost ? "Sen · Oda sahibi" : "Sen";
                            else
                                subRole = rHS.isHost ? "Oda sahibi" : "Takım arkadaşın";
                        }
                        else if (isKopHS)
                            subRole = "Yeniden bağlanma bekleniyor";
                        else
                            subRole = "Oda kodunu arkadaşınla paylaş";
                        AtlasGraphics.Label(new Rect(rect.x + 60f, rect.y + 36f, 400f, 22f), subRole, odaSlotRole);
                        
                        // This one badge area shows ready, not-ready, a reconnect countdown, a
                        // switch button or an empty tag.
                        Rect badgeRect = new Rect(rect.x + 480f, rect.y + 19f, 152f, 34f);
                        if (isOnHS)
                        {
                            if (rHS.isReady) GUI.Box(badgeRect, "HAZIR", odaBadgeReady);
                            else GUI.Box(badgeRect, "HAZIR DEĞİL", odaBadgeNotReady);
                        }
                        else if (isKopHS)
                        {
                            GUI.Box(badgeRect, "Kalan: " + rHS.remainingReservationSeconds + "s", odaBadgeReconnecting);
                        }
                        else if (om != null && om.MySlotIndex != cfgSlot.slotId && !om.MatchStarted)
                        {
                            if (AtlasGraphics.Button(badgeRect, "Bu yere geç", odaBtnActionCoral))
                            {
                                PlayCue(GameCue.Select);
                                om.SendSwitchSlotRequest(cfgSlot.slotId);
                            }
                        }
                        else
                        {
                            GUI.Box(badgeRect, "BOŞ YER", odaBadgeEmpty);
                        }
                    }
                    else
                    {
                        // Bot rows have no runtime slot and always show a fixed ready label. This
                        // label sits at x+488, against x+480 for the human badges.
                        AtlasGraphics.Label(new Rect(rect.x + 60f, rect.y + 8f, 400f, 28f), cfgSlot.name, odaSlotName);
                        AtlasGraphics.Label(new Rect(rect.x + 60f, rect.y + 36f, 400f, 22f), "Bilgisayar oyuncusu", odaSlotRole);
                        AtlasGraphics.Label(new Rect(rect.x + 488f, rect.y + 19f, 152f, 34f), "HAZIR", odaBadgeBot);
                    }
                }
            }
            else
            {
                // With no config, three rows are drawn for slot indices 0 to 2, with a thin colour
                // stripe in place of a swatch. These rows have no colour click and no switch
                // button.
                AtlasGraphics.Label(OdaLayout.GetLobbyHumanHeaderRect(refX, refY), "SİZİN TAKIMINIZ", odaTeamHeaderLeft);
                // The count falls back to 1 when the lobby or its humanSlots is null, standing for
                // the local player. The denominator here is always 3.
                int connectedCount = lobby != null && lobby.humanSlots != null ? lobby.humanSlots.Count(s => s != null && s.isConnected) : 1;
                AtlasGraphics.Label(OdaLayout.GetLobbyHumanCountRect(refX, refY), connectedCount + " / 3 kişi", odaCountText);
                for (int i = 0; i < 3; i++)
                {
                    Rect rect = OdaLayout.GetLobbyHumanRowRect(refX, refY, i);
                    GUI.Box(rect, GUIContent.none, odaSlotRow);
                    Fill(new Rect(rect.x + 16, rect.y + 17f, 6f, 36f), PaletteColor(i));
                    var rHS = lobby != null && lobby.humanSlots != null ? lobby.humanSlots.FirstOrDefault(s => s != null && s.slotIndex == i) : null;
                    bool isOnHS = rHS != null && rHS.isConnected;
                    bool isKopHS = rHS != null && !rHS.isConnected && rHS.hasReservation && rHS.remainingReservationSeconds > 0;
                    string pName = isOnHS ? rHS.playerName : (isKopHS ? rHS.playerName + " (Kopuk)" : "Oyuncu bekleniyor");
                    AtlasGraphics.Label(new Rect(rect.x + 38f, rect.y + 8f, 420f, 28f), pName, odaSlotName);
                    string subRole;
                    if (isOnHS)
                    {
                        if (om != null && rHS.slotIndex == om.MySlotIndex)
                            subRole = om.IsHost ? "Sen · Oda sahibi" : "Sen";
                        else
                            subRole = rHS.isHost ? "Oda sahibi" : "Takım arkadaşın";
                    }
                    else if (isKopHS)
                        subRole = "Yeniden bağlanma bekleniyor";
                    else
                        subRole = "Oda kodunu arkadaşınla paylaş";
                    AtlasGraphics.Label(new Rect(rect.x + 38f, rect.y + 36f, 420f, 22f), subRole, odaSlotRole);
                    Rect badgeRect = new Rect(rect.x + 480f, rect.y + 19f, 152f, 34f);
                    if (isOnHS)
                    {
                        if (rHS.isReady) GUI.Box(badgeRect, "HAZIR", odaBadgeReady);
                        else GUI.Box(badgeRect, "HAZIR DEĞİL", odaBadgeNotReady);
                    }
                    else if (isKopHS)
                    {
                        GUI.Box(badgeRect, "Kalan: " + rHS.remainingReservationSeconds + "s", odaBadgeReconnecting);
                    }
                    else
                    {
                        GUI.Box(badgeRect, "BOŞ YER", odaBadgeEmpty);
                    }
                }
            }

            GUI.Box(OdaLayout.GetLobbyBotPanelRect(refX, refY), GUIContent.none, odaBotPanel);
            if (lobby != null && lobby.config != null)
            {
                // The right panel shows team 1 with the same row layout, but it checks for bots
                // first.
                List<MatchSlot> botTeamSlots = lobby.config.ActiveTeamSlots(1);
                string botTeamTitle = lobby.config.GetEffectiveTeamName(1).ToUpperInvariant();
                AtlasGraphics.Label(OdaLayout.GetLobbyBotHeaderRect(refX, refY), botTeamTitle, odaTeamHeaderRight);

                for (int st = 0; st < 3; st++)
                {
                    if (st >= botTeamSlots.Count) break;
                    MatchSlot cfgSlot = botTeamSlots[st];
                    Rect rect = OdaLayout.GetLobbyBotRowRect(refX, refY, st);
                    GUI.Box(rect, GUIContent.none, odaSlotRow);

                    int cIdx = lobby.config.GetEffectiveColorIndex(cfgSlot.slotId);
                    Color c = PaletteColor(cIdx);
                    Rect dotRect = new Rect(rect.x + 16, rect.y + 18, 36, 36);
                    Fill(dotRect, c);
                    DrawRectOutline(dotRect, Color.white, 1.2f);

                    GUIStyle labelStyle = new GUIStyle(v1Body) { fontSize = 14, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
                    labelStyle.normal.textColor = (cIdx == 2 || cIdx == 5) ? new Color(0.1f, 0.12f, 0.15f, 1f) : Color.white;
                    int pIndex = lobby.config.GetPlayerIndexForSlot(cfgSlot.slotId);
                    AtlasGraphics.Label(dotRect, "P" + (pIndex + 1), labelStyle);

                    bool isHostInfo = (om != null && om.IsHost && !om.MatchStarted);
                    bool isMeInfo = (cfgSlot.IsHuman && om != null && cfgSlot.slotId == om.MySlotIndex && !om.MatchStarted);
                    // Unlike team 0 rows, a non-host whose next colour is taken gets the notice at
                    // once. There is no search for a free colour here.
                    if ((isHostInfo || isMeInfo) && AtlasGraphics.Button(dotRect, GUIContent.none, GUIStyle.none))
                    {
                        PlayCue(GameCue.Select);
                        List<MatchSlot> allSlots = lobby.config.ActiveSlots.ToList();
                        int nextCand = (cIdx + 1) % 6;
                        MatchSlot targetOwner = allSlots.FirstOrDefault(s => s.slotId != cfgSlot.slotId && lobby.config.GetEffectiveColorIndex(s.slotId) == nextCand);
                        if (targetOwner != null)
                        {
                            if (isHostInfo)
                            {
                                om.SendSwapSlotColorsRequest(cfgSlot.slotId, targetOwner.slotId);
                            }
                            else
                            {
                                Notify("Tüm renkler kullanımda (" + allSlots.Count + " oyuncu). Renk değişimi için oda sahibinden takas isteyin.");
                            }
                        }
                        else
                        {
                            om.SendUpdateSlotColorRequest(cfgSlot.slotId, nextCand);
                        }
                    }

                    if (cfgSlot.IsBot)
                    {
                        AtlasGraphics.Label(new Rect(rect.x + 60f, rect.y + 8f, 400f, 28f), cfgSlot.name, odaSlotName);
                        AtlasGraphics.Label(new Rect(rect.x + 60f, rect.y + 36f, 400f, 22f), "Bilgisayar oyuncusu", odaSlotRole);
                        AtlasGraphics.Label(new Rect(rect.x + 488f, rect.y + 19f, 152f, 34f), "HAZIR", odaBadgeBot);
                    }
                    else
                    {
                        var rBS = lobby.humanSlots?.FirstOrDefault(s => s.slotIndex == cfgSlot.slotId);
                        bool isOnBS = rBS != null && rBS.isConnected;
                        bool isKopBS = rBS != null && !rBS.isConnected && rBS.hasReservation && rBS.remainingReservationSeconds > 0;
                        string pName = isOnBS ? rBS.playerName : (isKopBS ? rBS.playerName + " (Kopuk)" : "Oyuncu bekleniyor");
                        AtlasGraphics.Label(new Rect(rect.x + 60f, rect.y + 8f, 400f, 28f), pName, odaSlotName);
                        // Other connected humans in this panel read "Rakip oyuncu". No host label
                        // is shown for them.
                        string subRole = isOnBS ? ((om != null && rBS.slotIndex == om.MySlotIndex) ? "Sen" : "Rakip oyuncu") : (isKopBS ? "Yeniden bağlanma bekleniyor" : "Oda kodunu arkadaşınla paylaş");
                        AtlasGraphics.Label(new Rect(rect.x + 60f, rect.y + 36f, 400f, 22f), subRole, odaSlotRole);
                        Rect badgeRect = new Rect(rect.x + 480f, rect.y + 19f, 152f, 34f);
                        if (isOnBS)
                        {
                            if (rBS.isReady) GUI.Box(badgeRect, "HAZIR", odaBadgeReady);
                            else GUI.Box(badgeRect, "HAZIR DEĞİL", odaBadgeNotReady);
                        }
                        else if (isKopBS)
                        {
                            GUI.Box(badgeRect, "Kalan: " + rBS.remainingReservationSeconds + "s", odaBadgeReconnecting);
                        }
                        else if (om != null && om.MySlotIndex != cfgSlot.slotId && !om.MatchStarted)
                        {
                            if (AtlasGraphics.Button(badgeRect, "Bu yere geç", odaBtnActionCoral))
                            {
                                PlayCue(GameCue.Select);
                                om.SendSwitchSlotRequest(cfgSlot.slotId);
                            }
                        }
                        else
                        {
                            GUI.Box(badgeRect, "BOŞ YER", odaBadgeEmpty);
                        }
                    }
                }
            }
            else
            {
                // Fallback opponent rows use lobby.botNames when an entry exists at that index,
                // and the built-in names otherwise. Their stripes use palette indices 3 to 5.
                AtlasGraphics.Label(OdaLayout.GetLobbyBotHeaderRect(refX, refY), "RAKİP TAKIM", odaTeamHeaderRight);
                string[] botNames = { "Bot Alfa", "Bot Beta", "Bot Gama" };
                for (int i = 0; i < 3; i++)
                {
                    Rect rect = OdaLayout.GetLobbyBotRowRect(refX, refY, i);
                    GUI.Box(rect, GUIContent.none, odaSlotRow);
                    Fill(new Rect(rect.x + 16, rect.y + 17f, 6f, 36f), PaletteColor(i + 3));
                    string bName = (lobby != null && lobby.botNames != null && i < lobby.botNames.Count) ? lobby.botNames[i] : botNames[i];
                    AtlasGraphics.Label(new Rect(rect.x + 38, rect.y + 8f, 420f, 28f), bName, odaSlotName);
                    AtlasGraphics.Label(new Rect(rect.x + 38, rect.y + 36f, 420f, 22f), "Bilgisayar oyuncusu", odaSlotRole);
                    AtlasGraphics.Label(new Rect(rect.x + 488, rect.y + 19f, 152f, 34f), "HAZIR", odaBadgeBot);
                }
            }

            // With no manager, the guard reason is empty. It is shown only when starting is not
            // allowed.
            string guardReason = om != null ? om.GetStartMatchGuardReason() : "";
            // The start gate is checked on every client, not only the host, so non-hosts also see
            // the everyone-ready message.
            bool canStartGate = om != null && om.HostCanStartMatch();
            string statusMsg;
            if (canStartGate)
            {
                statusMsg = om != null && om.IsHost ? "Herkes hazır. Maçı başlatabilirsin." : "Herkes hazır. Oda sahibinin maçı başlatması bekleniyor.";
            }
            else
            {
                statusMsg = guardReason;
            }
            AtlasGraphics.Label(OdaLayout.GetLobbyStatusTextRect(refX, refY), statusMsg, odaStatusText);

            Rect actionRect = OdaLayout.GetLobbyMainActionRect(refX, refY);
            if (om != null && om.IsHost)
            {
                // isStartingMatch blocks a second trigger while a start is under way. The button
                // stays drawn with the disabled style, and clicks on it are ignored.
                bool canClickStart = canStartGate && !isStartingMatch;
                if (AtlasGraphics.Button(actionRect, "MAÇI BAŞLAT", canClickStart ? odaBtnActionCoral : odaBtnActionDisabled))
                {
                    if (canClickStart) TriggerHostStartMatch();
                }
                AtlasGraphics.Label(OdaLayout.GetLobbyHelperLine1Rect(refX, refY), "Maçı yalnız oda sahibi başlatabilir.", odaHelperLine1);
                // The helper text takes the number of runtime human slots when there are any.
                // Otherwise it uses the config's HumanCount, and failing that, 3.
                int actualPlayers = lobby != null && lobby.humanSlots != null && lobby.humanSlots.Count > 0 ? lobby.humanSlots.Count : (lobby != null && lobby.config != null ? lobby.config.HumanCount : 3);
                AtlasGraphics.Label(OdaLayout.GetLobbyHelperLine2Rect(refX, refY), GetLobbyHelperLine2Text(actualPlayers), odaHelperLine2);
            }
            else
            {
                // The local runtime slot is found by MySlotIndex. If it is missing, the player is
                // treated as not ready.
                var mySlotHS = lobby != null && lobby.humanSlots != null && om != null ? lobby.humanSlots.FirstOrDefault(s => s != null && s.slotIndex == om.MySlotIndex) : null;
                bool isMyReadyHS = mySlotHS != null && mySlotHS.isReady;
                // This runs before the in-flight and timed-out flags are read, so anything it
                // changes shows up in this same frame.
                CheckToggleReadyTimeout();

                string actionText;
                GUIStyle actionStyle;
                bool canClickToggle;
                // While a toggle is in flight the button is disabled. Its text only tells whether
                // the wait has passed the timeout.
                if (isToggleReadyInFlight)
                {
                    actionText = toggleReadyTimedOut ? "DOĞRULANIYOR..." : "BEKLENİYOR...";
                    actionStyle = odaBtnActionDisabled;
                    canClickToggle = false;
                }
                else
                {
                    actionText = isMyReadyHS ? "HAZIR DEĞİLİM" : "HAZIRIM";
                    actionStyle = isMyReadyHS ? odaBackBtn : odaBtnActionCoral;
                    canClickToggle = true;
                }

                if (AtlasGraphics.Button(actionRect, actionText, actionStyle))
                {
                    // Clicks are dropped silently when a toggle is already pending or the manager
                    // reports no connection.
                    if (canClickToggle && om != null && om.IsConnected)
                    {
                        TriggerToggleReadyClient();
                    }
                }
                // The helper line checks for a timeout first, then a pending request, and
                // otherwise shows the plain hint.
                string helperLine1Text = toggleReadyTimedOut ? "Hazır durumu doğrulanamadı. Sunucu bekleniyor..." : (isToggleReadyInFlight ? "Sunucu yanıtı bekleniyor..." : "Hazır olduğunda takımına haber ver.");
                AtlasGraphics.Label(OdaLayout.GetLobbyHelperLine1Rect(refX, refY), helperLine1Text, odaHelperLine1);
                AtlasGraphics.Label(OdaLayout.GetLobbyHelperLine2Rect(refX, refY), "Maçı oda sahibi başlatacak.", odaHelperLine2);
            }

            AtlasGraphics.Label(OdaLayout.GetBottomSloganRect(refX, refY), "DÜNYA KLASİK", odaBottomSlogan);
        }

        /// <summary>
        /// The full w by h screen is dimmed with black at alpha 200 of 255 before the modal is
        /// drawn, covering whatever lies underneath.
        /// </summary>
        private void DrawConnectingOverlay(float w, float h, float refX, float refY)
        {
            Fill(new Rect(0, 0, w, h), new Color32(0, 0, 0, 200));
            Rect modalRect = OdaLayout.GetConnectingModalRect(refX, refY);
            GUI.Box(modalRect, GUIContent.none, odaModalPanel);

            // A null or empty onlineConnectingMessage falls back to the generic connecting title.
            string msg = !string.IsNullOrEmpty(onlineConnectingMessage) ? onlineConnectingMessage : "Bağlantı kuruluyor…";
            AtlasGraphics.Label(new Rect(modalRect.x + 20f, modalRect.y + 36f, modalRect.width - 40f, 40f), msg, odaModalTitle);
            AtlasGraphics.Label(new Rect(modalRect.x + 20f, modalRect.y + 90f, modalRect.width - 40f, 50f), "Lütfen bekleyin, sunucu ile bağlantı kuruluyor…", odaModalMsg);

            if (AtlasGraphics.Button(OdaLayout.GetConnectingCancelButtonRect(refX, refY), "İptal", odaBackBtn))
            {
                PlayCue(GameCue.Select);
                // Cancel leaves the connecting flow through CancelOnlineConnecting. This overlay
                // holds no state of its own to reset.
                CancelOnlineConnecting();
            }
        }
        #endregion
    }
}
