/*
 * Drives the modal dialog layer of the map game. It moves a battle from rolling to result and then
 * picks the dialog that follows. It explains why a fortify move is blocked and picks the title and
 * close-button label for each dialog. It also draws the help, local-setup, new-match,
 * overview/victory, exit-warning and transfer-route screens. Everything is coordinated through the
 * shared `modal` string, with `previousModal`, `battle`/`battleFlow`, the
 * `selected`/`target`/`amount` selection and the scroll positions. The Draw methods use Unity's
 * immediate-mode GUI, so they redraw on every GUI pass and each button click acts inside that same
 * call.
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
        /// Polled repeatedly. It first promotes Rolling to Result once battleRevealAt has passed,
        /// even when the battle dialog is hidden. Only while the battle dialog is open and
        /// battleResultUntil has passed does it choose what comes next, in this priority: victory
        /// screen, a player-owned capture advance, an automatic bot advance in offline play, or
        /// closing the dialog.
        /// </summary>
        public void UpdateBattlePresentation()
        {
            if (battle == null)
            {
                return;
            }

            // Time.unscaledTime ignores Time.timeScale, so the reveal timing keeps running even
            // when the game's time scale is changed.
            if (battleFlow == BattleFlowState.Rolling && Time.unscaledTime >= battleRevealAt)
            {
                battleFlow = BattleFlowState.Result;
                // With the battle dialog not open, the close path further down never runs, so the
                // attack trail is shown here instead. The activeOnMap check keeps later polls from
                // restarting it.
                if (modal != "battle" && lastAttackTrail != null && !lastAttackTrail.activeOnMap)
                {
                    lastAttackTrail.ActivateOnMap(2.5f);
                }
            }

            if (modal != "battle")
            {
                return;
            }

            // Both gates must hold: the result must be revealed and its minimum display time
            // (battleResultUntil) must be over.
            if (battleFlow != BattleFlowState.Result || Time.unscaledTime < battleResultUntil)
            {
                return;
            }

            // A winner index of 0 or more means the match is over. previousModal is cleared so
            // closing the victory dialog does not return to an earlier dialog.
            if (model.State.winner >= 0)
            {
                PlayCue(GameCue.Victory);
                previousModal = "";
                modal = "victory";
                return;
            }

            // When this property is true the advance dialog opens instead of closing the battle,
            // so the troop count is chosen there.
            if (OwnsCaptureAdvance)
            {
                OpenCaptureAdvance();
                return;
            }

            // Offline only, after a capture with a valid advance source, while a bot holds the
            // turn: the extra troops to move are computed here with no dialog.
            if (!isOnlineMatch && battle.captured && model.State.advanceSource > 0 && model.IsBot(model.State.player))
            {
                // If the conquered region touches no enemy region, there is no front to reinforce
                // and the move below becomes 0.
                bool bordersEnemy = model.Region(battle.target).neighbors.Any(n => model.IsEnemy(n));
                // Keeps on the source one more troop than its strongest enemy neighbour, and never
                // less than 1. Example: enemy neighbours with 3 and 5 troops give keepSource 6.
                // With no enemy neighbours DefaultIfEmpty(0) yields 0 + 1 = 1.
                int keepSource = Math.Max(
                    1,
                    model.Region(battle.source).neighbors
                        .Where(n => model.IsEnemy(n))
                        .Select(n => model.State.troops[n])
                        .DefaultIfEmpty(0)
                        .Max() + 1);
                // Moves whatever exceeds keepSource, capped at AdvanceMaximum and never negative.
                // Example: 10 troops on the source, keepSource 6, AdvanceMaximum 7 → move 4. With
                // 5 troops and keepSource 6 → move 0.
                int move = bordersEnemy ? Math.Min(
                    model.AdvanceMaximum,
                    Math.Max(0, model.State.troops[battle.source] - keepSource)) : 0;
                // The dialog is cleared and deferred feedback starts only when the model accepts
                // the advance. Otherwise the battle dialog stays open and the same checks run
                // again on the next call.
                if (Action(() => model.FinishCaptureAdvance(move)))
                {
                    if (lastAttackTrail != null)
                    {
                        lastAttackTrail.ActivateOnMap(2.5f);
                    }
                    modal = "";
                    previousModal = "";
                    StartDeferredFeedback();
                }
                return;
            }

            // Default path: no winner and no advance to choose, so the trail is shown and the
            // battle dialog closes.
            if (lastAttackTrail != null)
            {
                lastAttackTrail.ActivateOnMap(2.5f);
            }
            CloseModal();
        }

        /// <summary>
        /// Returns the first reason, in priority order, why the current fortify cannot be sent, or
        /// null when it can. Connection and turn checks come before phase and selection checks, so
        /// an offline-turn message is never hidden by a selection hint. A null model or state
        /// returns the "not ready" text first.
        /// </summary>
        public string FortifyBlockReason()
        {
            MatchState state = model?.State;
            if (state == null) return "Maç henüz hazır değil.";
            // An online fortify needs a live connection: any disconnect or reconnect flag, a
            // missing OnlineManager or a status other than Connected all block it.
            if (isOnlineMatch && (isOnlineDisconnected || isReconnecting || OnlineManager.Instance == null || OnlineManager.Instance.ConnectionStatus != OnlineConnectionStatus.Connected)) return "Bağlantı bekleniyor. Hamlen gönderilmedi.";
            if (isOnlineMatch && !IsOnlineMyTurn()) return model.PlayerName(state.player) + " oyuncusunun sırası.";
            // A fortify already sent and awaiting confirmation blocks a duplicate send.
            if (HasPendingOnlineMove && isOnlineMatch) return "Aktarım onayı bekleniyor. Aynı hamleyi tekrar göndermene gerek yok.";
            if (ComputerTurn) return "Bilgisayarın hamlesi bekleniyor.";
            if (state.winner >= 0) return "Maç sona erdi.";
            if (state.phase != Phase.Fortify) return "Önce takviye aşamasına geç.";
            if (state.fortified) return "Bu tur aktarım yapıldı. Turu bitirebilirsin.";
            // Any index of 0 or below counts as "nothing chosen"; ClearTroopSelection uses -1.
            if (selected <= 0) return "Önce en az 2 askeri olan kendi bölgeni kaynak seç.";
            if (target <= 0) return "Şimdi asker göndermek istediğin kendi veya müttefik bölgesini seç.";
            // Rule errors from the model (ownership, path, source size) are returned verbatim.
            string error = model.FortifyError(selected, target);
            if (error != null) return error;
            int max = model.MaxFortifyAmount(selected, target);
            // The amount must lie in 1..max. If max is 0, every amount fails and the message
            // reports 0.
            if (amount < 1 || amount > max) return "Bu hedefe en fazla " + max + " asker aktarabilirsin.";
            return null;
        }

        /// <summary>
        /// Resets the fortify selection to "nothing chosen" and puts the amount back at its lowest
        /// valid value, 1.
        /// </summary>
        public void ClearTroopSelection()
        {
            selected = target = -1;
            amount = 1;
            touchInspectedRegion = -1;
        }

        /// <summary>
        /// Maps the modal key to a dialog heading. Any key not listed falls to the battle titles: a
        /// live-battle title (a series variant when more than one round was requested) while a
        /// battle exists or the modal is "battle", and otherwise the battle-result title.
        /// </summary>
        public string DialogTitle()
        {
            switch (modal)
            {
                case "pause":
                    return "Oyun duraklatıldı";
                case "localSetup":
                    return "Aynı cihazda iki kişi";
                case "advance":
                    return "FETİH SONRASI ASKERLER";
                case "saveBusy":
                    return "Maç şu an açılamıyor";
                case "saveError":
                    return "Kayıt açılamadı";
                case "exitWarning":
                    return "Son değişiklikler kaydedilemedi";
                case "overview":
                    return "Maç özeti";
                case "route":
                    return "Takviye yolu";
                case "settings":
                    return "Oyun ayarları";
                case "forecast":
                    return "Saldırmadan önce";
                case "income":
                    return "Kıtalar ve asker geliri";
                case "cards":
                    return "Kartların · Takas";
                case "welcome":
                    return "Birlikte öğrenelim";
                case "new":
                    return "Yeni maç";
                case "help":
                    return "Nasıl oynanır?";
                case "history":
                    return "Maç geçmişi";
                case "handoff":
                    return "Sıra diğer oyuncuda";
                case "victory":
                    return "Maç sonu özeti";
                case "aiError":
                    return "Bilgisayar hamlesi durdu";
                case "updateCheck":
                    return "Sürüm ve Dağıtım Kontrolü";
                case "startupUpdateDialog":
                    // The startup update dialog's title follows the status of
                    // activeUpdateCheckResult. A null result, or any status besides Error and
                    // Checking, gives the new-version title.
                    if (activeUpdateCheckResult != null && activeUpdateCheckResult.status == UpdateCheckStatus.Error) return "Güncelleme Kontrol Edilemedi";
                    if (activeUpdateCheckResult != null && activeUpdateCheckResult.status == UpdateCheckStatus.Checking) return "Sürüm Denetleniyor";
                    return "Yeni Bir Sürüm Hazır!";
                case "notificationPermissionInfo":
                    return "Güncelleme Bildirimleri";
                case "notificationDeniedHelp":
                    return "Bildirim İzni Gerekli";
                default:
                    // battle != null alone is enough for the live title, even if modal holds some
                    // other unlisted key.
                    if (modal == "battle" || battle != null)
                    {
                        return battle != null && battle.requestedRounds > 1 ? "Canlı Seri Savaş" : "Canlı Savaş";
                    }
                    return "Savaş sonucu";
            }
        }
        /// <summary>
        /// Label for a dialog's close button. Settings, help and overview say they return to the
        /// pause menu when they were opened from it (previousModal is "pause"); every other
        /// unlisted dialog returns to the map.
        /// </summary>
        string CloseButtonText()
        {
            switch (modal)
            {
                case "pause":
                    return "Maça devam et";
                case "localSetup":
                    return "Yeni maç seçeneklerine dön";
                case "advance":
                    return "En az askerle devam et";
                case "saveBusy":
                    return "Oyunu kapat";
                case "saveError":
                    return "Yeni maç seçenekleri";
                case "welcome":
                    return "Hazır maçı dene";
                case "settings":
                    return previousModal == "pause" ? "Duraklatma menüsüne dön" : "Haritaya dön";
                case "help":
                    return previousModal == "pause" ? "Duraklatma menüsüne dön" : "Haritaya dön";
                case "overview":
                    return previousModal == "pause" ? "Duraklatma menüsüne dön" : "Haritaya dön";
                default:
                    return "Haritaya dön";
            }
        }

        /// <summary>
        /// Saves first and quits only if the save left no warning. Otherwise it switches to the
        /// exit-warning dialog, whose retry button calls this method again.
        /// </summary>
        void RequestExit()
        {
            Save(); if (string.IsNullOrEmpty(saveWarning)) Application.Quit();
            else { modal = "exitWarning"; }
        }

        /// <summary>
        /// The retry button re-enters RequestExit, so the player either quits after a good save or
        /// stays on this warning. The second button quits with whatever was last saved
        /// successfully.
        /// </summary>
        void DrawExitWarning()
        {
            AtlasGraphics.Label(new Rect(28, 115, 744, 184), "Son değişiklikler diske kaydedilemedi.\n\nKaydetmeden çıkarsan yalnız son sağlam kayda dönebilirsin. İstersen önce yeniden kaydetmeyi dene.", v1Body ?? label);
            if (Button(new Rect(28, 348, 744, 58), "Yeniden kaydet ve çık", true)) RequestExit();
            if (Button(new Rect(28, 428, 744, 58), "Kaydetmeden çık", true)) Application.Quit();
        }

        /// <summary>
        /// Opens help on the page for the current phase: Reinforce → 1, Attack → 2, Fortify → 3,
        /// anything else → 0. The shared scroll position is reset.
        /// </summary>
        public void OpenHelp()
        {
            helpPage = model.State.phase == Phase.Reinforce ? 1 : model.State.phase == Phase.Attack ? 2 : model.State.phase == Phase.Fortify ? 3 : 0;
            helpScroll = Vector2.zero;
            modal = "help";
        }

        /// <summary>
        /// Scrollable lesson text. The content width is 24 px narrower than the area, and the
        /// content height is the measured text height plus 12, but never less than the area height,
        /// so short text still fills the view. helpScroll is shared with every help page, which is
        /// why the page buttons reset it.
        /// </summary>
        void LessonText(Rect area, string text)
        {
            float viewWidth = area.width - 24f;
            float height = Mathf.Max(area.height, label.CalcHeight(new GUIContent(text), viewWidth) + 12f);
            helpScroll = GUI.BeginScrollView(area, helpScroll, new Rect(0, 0, viewWidth, height));
            AtlasGraphics.Label(new Rect(0, 0, viewWidth, height), text, label);
            GUI.EndScrollView();
        }

        /// <summary>
        /// Draws a troop counter tinted in the player's colour with a white number, then restores
        /// GUI.color so later drawing is not tinted.
        /// </summary>
        void LessonCounter(float x, float y, int troops, int player)
        {
            Color old = GUI.color;
            GUI.color = PlayerColor(player);
            GUI.DrawTexture(new Rect(x, y, 72, 72), circle);
            GUI.color = Color.white;
            AtlasGraphics.Label(new Rect(x, y + 13, 72, 50), troops.ToString(), counter);
            GUI.color = old;
        }

        /// <summary>
        /// The titles array sets the page count (6) and is indexed directly by helpPage, so
        /// helpPage must stay in 0..5. Pages 0–4 have their own branches and the final else draws
        /// page 5.
        /// </summary>
        void DrawHelp()
        {
            string[] titles = { "Amaç", "Asker yerleştirme", "Saldırı ve zarlar", "Takviye yolu", "Kart takası", "Kıta ve bölge geliri" };
            AtlasGraphics.Label(new Rect(28, 100, 744, 48), titles[helpPage], heading);
            if (helpPage == 0)
            {
                Fill(new Rect(28, 163, 744, 120), new Color32(11, 40, 52, 255));
                AtlasGraphics.Label(new Rect(54, 171, 690, 105), "42 bölge · 6 kıta\nDünyanın tamamını kontrol eden kazanır.", heading);
                LessonText(new Rect(28, 302, 744, 177), "Her tur üç aşamadan oluşur:\n\n1. Yeni askerleri kendi bölgelerine yerleştir.\n2. İstersen bağlantılı rakip bölgelere saldır.\n3. İstersen bir kez takviye yap; sonra turu bitir.\n\nKırmızı tarafı sen yönetirsin. İki kişilik modda cihaz sırayla kullanılır.");
            }
            else if (helpPage == 1)
            {
                AtlasGraphics.Label(new Rect(28, 151, 744, 29), "Örnek: 7 yeni asker yerleştirme", small);
                LessonCounter(114, 195, 2, 0);
                AtlasGraphics.Label(new Rect(300, 213, 180, 50), "+ 7 asker →", heading);
                LessonCounter(581, 195, 9, 0);
                LessonText(new Rect(28, 306, 744, 172), "Haritadan kendi bölgeni seç. Sağda miktarı ayarla ve Asker yerleştir'e bas.\n\nKalan askerlerin bitmeden saldırı aşamasına geçemezsin. İstersen tümünü aynı bölgeye, istersen birkaç bölgeye dağıt.\n\nBana göster yalnız öneri seçer; hamleyi sen onaylarsın.");
            }
            else if (helpPage == 2)
            {
                AtlasGraphics.Label(new Rect(28, 151, 350, 29), "Örnek saldırı", small);
                AtlasGraphics.Label(new Rect(435, 151, 337, 29), "Örnek savunma", small);
                // Static example rolls (attacker 6-4-2, defender 6-3) drawn through the regular
                // dice renderer.
                DrawDice(new[] { 6, 4, 2 }, 32, 0, false); DrawDice(new[] { 6, 3 }, 439, 1, false);
                LessonText(new Rect(28, 274, 744, 204), "En çok 3 saldırı ve 2 savunma zarı kullanılır. En yüksek zarlar eşleşir.\n\n6 = 6: eşitlikte saldıran 1 asker kaybeder.\n4 > 3: savunan 1 asker kaybeder.\nEşleşmeyen 2 sonucu değiştirmez.\n\nKaynakta en az 1 asker kalır. Fetihte en az saldırı zarı sayısı kadar asker geçer; ardından ek asker seçebilirsin. Saldırmadan önce Saldırı bilgisi'ne bakabilirsin.");
            }
            else if (helpPage == 3)
            {
                AtlasGraphics.Label(new Rect(28, 151, 744, 29), "Örnek: kendi bölgelerin üzerinden 3 asker aktarımı", small);
                LessonCounter(90, 194, 5, 0); LessonCounter(363, 194, 2, 0); LessonCounter(636, 194, 1, 0);
                AtlasGraphics.Label(new Rect(230, 210, 80, 50), "→", heading); AtlasGraphics.Label(new Rect(503, 210, 80, 50), "→", heading);
                LessonText(new Rect(28, 305, 744, 175), "Kaynağı ve kendi hedef bölgeni seç. Aralarında tamamen sana ait bir bağlantı yolu olmalı. Rota düğmesi yolu gösterir.\n\nBu örnekte 3 asker aktarınca: kaynak 2, aradaki bölge 2, hedef 4 olur. Aradaki birlikler yerinde kalır.\n\nHer tur yalnız bir aktarım yapabilirsin. Aktarım isteğe bağlıdır; doğrudan Turu bitir'e basabilirsin.");
            }
            else if (helpPage == 4)
            {
                // Uses the first three card images, so cardImages must hold at least three
                // textures.
                for (int i = 0; i < 3; i++)
                    GUI.DrawTexture(new Rect(64 + i * 252, 157, 168, 158), cardImages[i], ScaleMode.ScaleToFit, true);
                LessonText(new Rect(28, 337, 744, 143), "Bir turda en az bir bölge fethedersen tur sonunda 1 kart alırsın.\n\nÜç aynı tür ya da her türden bir kart geçerli takastır. Takas yalnız kendi yerleştirme aşamanda yapılır ve ek asker verir.\n\n5 kartın varsa saldırıya geçmeden önce takas yapmalısın.");
            }
            else
            {
                Fill(new Rect(28, 164, 744, 120), new Color32(11, 40, 52, 255));
                AtlasGraphics.Label(new Rect(46, 172, 708, 105), "Örnek: 21 bölge / 3 = 7 asker\nOkyanusya'nın tamamı: +2 → toplam 9 asker", heading);
                LessonText(new Rect(28, 298, 744, 179), "Bölge payı aşağı yuvarlanır ve en az 3 askerdir. Kıta bonusu için o kıtanın tüm bölgelerini korumalısın.\n\nKuzey Amerika +5 · Güney Amerika +2\nAvrupa +5 · Afrika +3 · Asya +7 · Okyanusya +2\n\nKıtalar ekranı iki tarafın güncel hesabını gösterir. Kart takası ayrıca eklenir; kalan yerleştirme hakkı ayrı gösterilir.");
            }
            // The enabled flag greys out Previous on the first page and Next on the last. This
            // keeps helpPage in range, and each change also resets the scroll.
            if (Button(new Rect(28, 507, 180, 48), "Önceki", helpPage > 0)) { helpPage--; helpScroll = Vector2.zero; }
            AtlasGraphics.Label(new Rect(367, 519, 110, 34), (helpPage + 1) + " / " + titles.Length, small);
            if (Button(new Rect(592, 507, 180, 48), "Sonraki", helpPage < titles.Length - 1)) { helpPage++; helpScroll = Vector2.zero; }
        }

        /// <summary>
        /// The three buttons map to first-player values -1 (random), 0 and 1. The chosen one is
        /// marked, and the start button passes localFirstPlayer to BeginMatch.
        /// </summary>
        void DrawLocalSetup()
        {
            AtlasGraphics.Label(new Rect(28, 110, 744, 108), "İki oyuncu aynı cihazı sırayla kullanır.\n\nİlk hamleyi yapacak tarafı seç. Rastgele seçimde iki tarafın da başlama ihtimali eşittir.", label);
            string[] names = { "Rastgele", "Kırmızı", "Mavi" };
            int[] wanted = { -1, 0, 1 };
            for (int i = 0; i < 3; i++)
                if (Button(new Rect(28 + i * 252, 267, 240, 54), names[i] + (localFirstPlayer == wanted[i] ? " · seçili" : ""), true))
                    localFirstPlayer = wanted[i];
            AtlasGraphics.Label(new Rect(28, 359, 744, 80), "Her iki taraf da aynı asker ve zar kurallarını kullanır. Kartlar, sırası gelen oyuncu adına açılır.", label);
            if (Button(new Rect(28, 492, 744, 56), "İki kişilik maçı başlat", true)) BeginMatch(false, true, 0, localFirstPlayer, null, null);
        }
        /// <summary>
        /// Opening the new-match dialog goes through the guarded-entry check; PerformOpenNewMatch
        /// runs only if that check lets it.
        /// </summary>
        void OpenNewMatch()
        {
            RequestGuardedEntry(() => PerformOpenNewMatch(), true);
        }
        /// <summary>
        /// Seeds the difficulty picker from the current match's computer level, so the last level
        /// is preselected.
        /// </summary>
        void PerformOpenNewMatch()
        {
            newMatchLevel = model.State.computerLevel;
            modal = "new";
        }
        /// <summary>
        /// Six difficulty buttons in a 3×2 grid: column = i % 3, row = i / 3. Example: i = 4 →
        /// column 1, row 1 → x 280, y 168. MatchConfig.BotDifficultyNames must hold at least six
        /// names.
        /// </summary>
        void DrawNewMatch()
        {
            AtlasGraphics.Label(new Rect(28, 68, 744, 22), "Kırmızı tarafı sen yönetiyorsun. Mavi tarafı bilgisayar oynar.", label);
            AtlasGraphics.Label(new Rect(28, 90, 744, 22), "Asker yerleştir → istersen saldır → turunu bitir.", label);
            AtlasGraphics.Label(new Rect(28, 114, 744, 20), "Bilgisayarın seviyesi", label);
            string[] names = MatchConfig.BotDifficultyNames;
            for (int i = 0; i < 6; i++)
            {
                int column = i % 3, row = i / 3;
                if (Button(new Rect(28 + column * 252, 136 + row * 32, 240, 30), names[i] + (newMatchLevel == i ? " · seçili" : ""), true))
                    newMatchLevel = i;
            }
            string[] explanations = { "Acemi: Küçük hedeflere +3, büyük hedeflere +5 üstünlük arar. Turda 1 saldırı, takviyeyi yayar.", "Kolay: Küçük hedeflere +2..+3, büyük hedeflere +4 üstünlük arar. Turda en çok 2 saldırı.", "Rahat: Küçük hedeflere +2, büyük hedeflere +3 üstünlük arar. Turda en çok 3 saldırı.", "Dengeli: En az 2 asker üstünlüğü ve makul kayıp hesabı. Turda en çok 5 saldırı.", "Zor: Olasılık ve kıta getirisi analizi. Turda en çok 7 saldırı, cepheye nakil desteği.", "Uzman: Çok adımlı plan, kayıp bütçesi ve takım koordinasyonu. Turda en çok 10 saldırı." };
            // Clamped to 0..5 so the explanation lookup stays inside the six texts.
            int level = Mathf.Clamp(newMatchLevel, 0, 5);
            AtlasGraphics.Label(new Rect(28, 200, 744, 32), explanations[level], small);
            // Guided and unguided play build the same 1v1 config. Only guideEnabled differs, and
            // it is set after the match begins so it overrides what initialization chose.
            if (Button(new Rect(28, 236, 744, 34), "Yönlendirmelerle bilgisayara karşı", true))
            {
                MatchConfig cfg = MatchConfig.Create1v1(newMatchLevel, 0, model?.State?.player1Name ?? "Elif");
                RequestGuardedEntry(() => { PerformBeginTeamMatch(cfg); if (model?.State != null) model.State.guideEnabled = true; }, true);
            }
            if (Button(new Rect(28, 274, 744, 34), "Yönlendirmesiz bilgisayara karşı", true))
            {
                MatchConfig cfg = MatchConfig.Create1v1(newMatchLevel, 0, model?.State?.player1Name ?? "Elif");
                RequestGuardedEntry(() =>
                {
                    PerformBeginTeamMatch(cfg);
                    // Override guides right after match initialization
                    if (model?.State != null) model.State.guideEnabled = false;
                }, true);
            }
            // Local two-player setup resets the first-player choice to random before showing its
            // dialog.
            if (Button(new Rect(28, 312, 744, 34), "Aynı cihazda iki kişi", true))
            {
                RequestGuardedEntry(() =>
                {
                    localFirstPlayer = -1;
                    modal = "localSetup";
                }, true);
            }
            // Team setup leaves the dialog layer and switches the screen to Setup with setupMode
            // 1.
            if (Button(new Rect(28, 350, 744, 34), "Takım Kurulumu (1v1, 2v2, 3v3)", true))
            {
                RequestGuardedEntry(() =>
                {
                    modal = "";
                    setupMode = 1;
                    screenState = ScreenState.Setup;
                }, true);
            }
            // The two experimental modes start through BeginTeamMatch directly rather than through
            // RequestGuardedEntry.
            if (Button(new Rect(28, 394, 744, 40), "★ Beceri Kartları Denemesi (Odak & İsabet Prototipi)", true))
            {
                MatchConfig cfg = MatchConfig.Create1v1(newMatchLevel, 0, model?.State?.player1Name ?? "Elif");
                cfg.isCombatCardPrototype = true;
                BeginTeamMatch(cfg);
            }
            if (Button(new Rect(28, 438, 744, 40), "⚔ Taktik Birlikler ile Dünya Seferi (Deneysel · Yerel)", true))
            {
                MatchConfig cfg = MatchConfig.CreateTactical1v1(newMatchLevel, 0, model?.State?.player1Name ?? "Elif", 2);
                BeginTeamMatch(cfg);
            }
            AtlasGraphics.Label(new Rect(28, 482, 744, 22), "Taktik Birlikler modu 42 bölgeli haritada Taarruz, Muhafız ve Topçu birlikleriyle oynanır.", small);
            // Shown only while this is still the new-match dialog, so the note does not appear on
            // other screens that reuse this drawing.
            if (modal == "new") AtlasGraphics.Label(new Rect(28, 506, 744, 20), "Başlatınca bu sürümün mevcut maç kaydı değişir.", small);
        }

        /// <summary>
        /// Draws two panels: teams 0 and 1 in team mode, players 0 and 1 otherwise. With victory
        /// set, the title names the winner and turn count, the winner's panel gets a thicker gold
        /// border, and the bottom buttons offer the next steps instead of the income screen.
        /// </summary>
        void DrawOverview(bool victory = false)
        {
            GUIStyle titleStyle = new GUIStyle(v1Heading ?? heading) { fontSize = 20, alignment = TextAnchor.MiddleCenter };
            titleStyle.normal.textColor = victory ? V1Theme.ActiveGold : V1Theme.TextPrimary;
            // Victory title: winning team or player plus the turn count. Otherwise: turn number,
            // current player (with team name in team mode) and phase text.
            string title = victory ? (model.IsTeamMode ? model.TeamName(model.State.winner) + " kazandı!" : Player(model.State.winner) + " kazandı!") + " " + model.State.turn + " turda zafer kazanıldı." : "Tur " + model.State.turn + " · " + (model.IsTeamMode ? model.PlayerName(model.State.player) + " (" + model.TeamName(model.Team(model.State.player)) + ")" : Player(model.State.player)) + " · " + PhaseText();
            AtlasGraphics.Label(new Rect(28, 80, 744, 40), title, titleStyle);
            if (model.IsTeamMode)
            {
                // Panels sit at x = 28 and x = 410 (28 + 382), each 362 px wide.
                for (int t = 0; t < 2; t++)
                {
                    float x = 28 + t * 382;
                    TeamOverview team = MatchOverview.ForTeam(model, t);
                    Rect teamArea = new Rect(x, 130, 362, 350);
                    Fill(teamArea, V1Theme.InsetDark);
                    bool isWinner = victory && model.State.winner == t;
                    Color borderColor = isWinner ? V1Theme.ActiveGold : (t == 0 ? V1Theme.RedTeam : V1Theme.BlueTeam);
                    DrawRectOutline(teamArea, borderColor, isWinner ? 2f : 1.2f);
                    
                    GUIStyle teamTitle = new GUIStyle(v1Heading ?? heading) { fontSize = 18, fontStyle = FontStyle.Bold };
                    teamTitle.normal.textColor = t == 0 ? V1Theme.RedTeam : V1Theme.BlueTeam;
                    AtlasGraphics.Label(new Rect(x + 16, 142, 330, 30), model.TeamName(t).ToUpperInvariant(), teamTitle);
                    
                    string members = "";
                    for (int p = 0; p < model.PlayerCount; p++)
                    {
                        if (model.Team(p) == t)
                        {
                            // Bots are tagged first, then the local perspective player; every
                            // other human member gets the ally tag.
                            string memberTag = model.IsBot(p) ? "[Bot] " : (p == ActivePerspectivePlayer ? "[Sen] " : "[Dost] ");
                            // Eliminated players show only a status note. For the others, the
                            // troop total is summed over every region they own.
                            string status = model.IsEliminated(p) ? " (elendi)" : " · " + model.Owned(p) + " bölge, " + model.Map.regions.Where(r => model.State.owners[r.id] == p).Sum(r => model.State.troops[r.id]) + " asker";
                            members += memberTag + model.PlayerName(p) + status + "\n";
                        }
                    }

                    GUIStyle stats = new GUIStyle(v1Small ?? small) { fontSize = 13 };
                    stats.normal.textColor = V1Theme.TextSecondary;
                    AtlasGraphics.Label(new Rect(x + 16, 180, 330, 290), "Takım bölgeleri: " + team.territories + " / 42\nToplam asker: " + team.troops + "\nAktif üye: " + team.activePlayers + " / 3\n\nTakım Üyeleri:\n" + members, stats);
                }
            }
            else
            {
                for (int p = 0; p < 2; p++)
                {
                    float x = 28 + p * 382;
                    PlayerOverview s = MatchOverview.For(model, p);
                    Rect playerArea = new Rect(x, 130, 362, 350);
                    Fill(playerArea, V1Theme.InsetDark);
                    bool isWinner = victory && model.State.winner == p;
                    Color borderColor = isWinner ? V1Theme.ActiveGold : (p == 0 ? V1Theme.RedTeam : V1Theme.BlueTeam);
                    DrawRectOutline(playerArea, borderColor, isWinner ? 2f : 1.2f);

                    GUIStyle playerTitle = new GUIStyle(v1Heading ?? heading) { fontSize = 18, fontStyle = FontStyle.Bold };
                    playerTitle.normal.textColor = PlayerColor(p);
                    AtlasGraphics.Label(new Rect(x + 16, 142, 330, 30), Player(p).ToUpper(), playerTitle);
                    
                    // A largestRegion of 0 is treated as "no region" and shown as none.
                    string largest = s.largestRegion == 0 ? "Yok" : model.Region(s.largestRegion).name + " · " + s.largestTroops + " asker";
                    GUIStyle stats = new GUIStyle(v1Small ?? small) { fontSize = 13 };
                    stats.normal.textColor = V1Theme.TextSecondary;
                    AtlasGraphics.Label(new Rect(x + 16, 180, 330, 290), "Bölge: " + s.territories + " / 42\nAsker toplamı: " + s.troops + "\nTam kıta: " + s.continents + "\nSınır bölgesi: " + s.borders + "\nKart sayısı: " + s.cards + "\n\nEn güçlü bölge:\n" + largest, stats);
                }
            }
            if (victory)
            {
                // Online victory: return to the lobby through OnlineManager, or leave. Leaving
                // shuts the network down, clears isOnlineMatch and goes back to the main menu with
                // no dialog open.
                if (isOnlineMatch)
                {
                    if (V1Button(new Rect(28, 495, 430, 50), "Odaya Dön", v1BtnGold ?? button))
                    {
                        PlayCue(GameCue.Select);
                        OnlineManager.Instance?.RequestReturnToLobby();
                    }
                    if (V1Button(new Rect(474, 495, 298, 50), "Odadan Ayrıl", v1BtnDark ?? button))
                    {
                        PlayCue(GameCue.Select);
                        OnlineManager.Instance?.ShutdownNetwork();
                        isOnlineMatch = false;
                        screenState = ScreenState.MainMenu;
                        modal = "";
                    }
                }
                else
                {
                    if (V1Button(new Rect(28, 495, 744, 50), "Yeni maç seçenekleri", v1BtnGold ?? button)) OpenNewMatch();
                }
            }
            else
            {
                if (V1Button(new Rect(28, 495, 744, 50), "Kıtaları ve asker gelirini gör", v1BtnDark ?? button)) OpenIncome();
            }
        }

        /// <summary>
        /// If the model reports a fortify error, only the error is shown. Otherwise amount is
        /// clamped to 1..max(1, MaxFortifyAmount), so it stays 1 even when nothing can move.
        /// Example: max 5 and amount 8 → 5. Each path step is a 42 px row, and the scroll content
        /// is at least as tall as the 266 px view.
        /// </summary>
        void DrawTransferRoute()
        {
            string routeError = model.FortifyError(selected, target);
            if (routeError != null) { AtlasGraphics.Label(new Rect(28, 110, 744, 300), routeError, label); return; }
            int[] path = model.OwnedPath(selected, target);
            amount = Mathf.Clamp(amount, 1, Mathf.Max(1, model.MaxFortifyAmount(selected, target)));
            AtlasGraphics.Label(new Rect(28, 100, 744, 68), model.Region(selected).name + " → " + model.Region(target).name + "\n" + amount + " asker aktarılacak.", label);
            float height = path.Length * 42f;
            routeScroll = GUI.BeginScrollView(new Rect(28, 182, 744, 266), routeScroll, new Rect(0, 0, 716, Mathf.Max(266, height)));
            // The first row is labelled the source and the last the target. Because the first
            // check comes first, a one-step path shows only the source tag.
            for (int i = 0; i < path.Length; i++) { Fill(new Rect(0, i * 42, 716, 37), new Color32(11, 40, 52, 255)); AtlasGraphics.Label(new Rect(12, i * 42 + 4, 690, 32), (i + 1) + " · " + model.Region(path[i]).name + (i == 0 ? " · kaynak" : i == path.Length - 1 ? " · hedef" : ""), label); }
            GUI.EndScrollView();
            AtlasGraphics.Label(new Rect(28, 457, 744, 47), "Dost bölgeler üzerinden aktarım. Yalnız kaynak ve hedefteki asker sayısı değişir; aradaki birlikler yerinde kalır.", small);
            if (Button(new Rect(28, 511, 744, 44), "Bu aktarımı yap", true)) TryTriggerRouteFortify();
        }

        /// <summary>
        /// Works only while the route dialog is open. modal is cleared before the fortify attempt
        /// and set back to "route" if the attempt fails, so a failure leaves the player on the
        /// route dialog.
        /// </summary>
        public bool TryTriggerRouteFortify()
        {
            if (modal != "route") return false;
            modal = "";
            if (TryTriggerFortify()) return true;
            modal = "route";
            return false;
        }
        /// <summary>
        /// Opens the route dialog with its step list scrolled back to the top.
        /// </summary>
        void OpenTransferRoute() { routeScroll = Vector2.zero; modal = "route"; }

    }
}
