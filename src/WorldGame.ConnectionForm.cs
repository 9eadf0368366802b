/*
 * Draws the online "create or join a room" screen with Unity's immediate-mode GUI, placing every
 * element at an OdaLayout rectangle computed from refX and refY. Edits are written straight back
 * into the class's fields (onlinePlayerName, onlineSubState, onlineRoomCodeInput and
 * inlineFormError), so typed text and the chosen tab last from one GUI pass to the next. Creating
 * or joining starts from the main button or from Enter, and CanCreateRoomFromForm or
 * CanJoinRoomFromForm decides whether the Enter path fires. The advanced-connection link only sets
 * showAdvancedOptionsModal.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;
using UnityEngine;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using Unity.Services.Authentication;
using Unity.Services.Core;
using Unity.Services.Core.Environments;
using Unity.Services.Multiplayer;
using BraleMex.Online;

namespace BraleMex
{
    public partial class WorldGame : UnityEngine.MonoBehaviour
    {
        // ─────────────────────────────────────────────────────────────────────────
        // Oda Kur/Katıl ekranı ana çizim fonksiyonu — refX/refY parametreleri OdaLayout
        // dikdörtgenlerinin hesaplanmasında kullanılır.
        private void DrawConnectionFormView(float refX, float refY)
        {
            // 1. ÜST MARKA & BAŞLIK ALANI
            AtlasGraphics.Label(OdaLayout.GetBrandHeaderRect(refX, refY), "DÜNYA / ÇEVRİMİÇİ", odaBrand);
            AtlasGraphics.Label(OdaLayout.GetTitleRect(refX, refY), "TAKIMINI TOPLA", odaTitle);

            // The subtitle changes with useLocalNetworkMode, so the same form serves both LAN
            // testing and the separate-device mode.
            string subText = useLocalNetworkMode ? "Yerel ağ test modu (LAN)." : "Ayrı cihazlarda 3 kişi, 3 bota karşı.";
            AtlasGraphics.Label(OdaLayout.GetSubtitleRect(refX, refY), subText, odaSubtitle);

            if (AtlasGraphics.Button(OdaLayout.GetBackButtonRect(refX, refY), "‹ Ana menü", odaBackBtn))
            {
                PlayCue(GameCue.Select);
                HandleOnlineBack();
            }

            // 2. ANA FORM PANELİ
            GUI.Box(OdaLayout.GetFormPanelRect(refX, refY), GUIContent.none, odaFormPanel);

            AtlasGraphics.Label(OdaLayout.GetPlayerNameLabelRect(refX, refY), "OYUNCU ADIN", odaFieldLabel);
            // A null name is shown as an empty field, and the field accepts at most 14 characters.
            string updatedName = GUI.TextField(OdaLayout.GetPlayerNameInputRect(refX, refY), onlinePlayerName ?? "", 14, odaInputName);
            // Comparing first means the inline error is cleared only on a real edit, not on every
            // repaint.
            if (updatedName != onlinePlayerName)
            {
                onlinePlayerName = updatedName;
                inlineFormError = "";
            }

            // Any sub-state other than JoinRoom shows the create tab, so a default or unrelated
            // value lands on create.
            bool isCreateTab = (onlineSubState != OnlineConnectSubState.JoinRoom);
            if (AtlasGraphics.Button(OdaLayout.GetTabCreateRect(refX, refY), "Oda kur", isCreateTab ? odaTabActive : odaTabInactive))
            {
                PlayCue(GameCue.Select);
                onlineSubState = OnlineConnectSubState.CreateRoom;
                inlineFormError = "";
            }
            if (AtlasGraphics.Button(OdaLayout.GetTabJoinRect(refX, refY), "Koda katıl", !isCreateTab ? odaTabActive : odaTabInactive))
            {
                PlayCue(GameCue.Select);
                onlineSubState = OnlineConnectSubState.JoinRoom;
                inlineFormError = "";
            }

            // A name made only of whitespace counts as missing.
            bool nameOk = !string.IsNullOrWhiteSpace(onlinePlayerName);

            if (isCreateTab)
            {
                Rect createInfo = OdaLayout.GetCreateTabInfoBoxRect(refX, refY);
                // The title and description are placed by fixed offsets inside the info box: the
                // title at y+4 (30 high) and the description at y+38 (24 high).
                AtlasGraphics.Label(new Rect(createInfo.x, createInfo.y + 4f, createInfo.width, 30f), "Bir oda oluştur, kodunu arkadaşlarınla paylaş.", odaInfoTitle);
                AtlasGraphics.Label(new Rect(createInfo.x, createInfo.y + 38f, createInfo.width, 24f), "Seninle birlikte toplam 3 kişi oynayacak.", odaInfoDesc);

                bool canCreate = CanCreateRoomFromForm();
                // The button can be clicked in either style; canCreate only picks the coral or
                // disabled style, and the click calls TryTriggerCreateRoomFromForm either way.
                if (AtlasGraphics.Button(OdaLayout.GetFormMainActionRect(refX, refY), "ODAYI OLUŞTUR", canCreate ? odaBtnActionCoral : odaBtnActionDisabled))
                {
                    TryTriggerCreateRoomFromForm();
                }

                // Enter tuşu ile "Odayı Oluştur" tetikleme
                if (Event.current.type == EventType.KeyDown)
                {
                    if (Event.current.keyCode == KeyCode.Return || Event.current.keyCode == KeyCode.KeypadEnter)
                    {
                        // Enter is checked again with CanCreateRoomFromForm, so a key press does
                        // nothing on an invalid form and is not consumed.
                        if (CanCreateRoomFromForm())
                        {
                            // Consuming the event stops other controls drawn later in the same GUI
                            // pass from reacting to the same Enter.
                            Event.current.Use();
                            TryTriggerCreateRoomFromForm();
                        }
                    }
                }

                AtlasGraphics.Label(OdaLayout.GetFormFooterNoteRect(refX, refY), "Oda hazır olduğunda paylaşabileceğin kod burada görünecek.", odaFooterNote);
                // The create tab shows only the missing-name message; inlineFormError is not drawn
                // on this tab.
                if (!nameOk)
                {
                    AtlasGraphics.Label(OdaLayout.GetFormErrorRect(refX, refY), "Oyuncu adını yaz.", odaFormError);
                }
            }
            else
            {
                AtlasGraphics.Label(OdaLayout.GetJoinCodeLabelRect(refX, refY), "ODA KODU", odaCodeLabel);
                // The text field caps raw input at 16 characters before any cleanup.
                string updatedCode = GUI.TextField(OdaLayout.GetJoinCodeInputRect(refX, refY), onlineRoomCodeInput ?? "", 16, odaInputCode);
                if (updatedCode != onlineRoomCodeInput)
                {
                    // Cleanup runs only after a change, and the cleaned text is stored, so the
                    // next pass shows the cleaned value. In LAN mode only invisible characters are
                    // removed; otherwise the relay sanitizer runs and the result is cut to 6. For
                    // example, nine accepted characters keep only the first six.
                    string sanitized = useLocalNetworkMode ? OnlineManager.CleanInvisibleCharacters(updatedCode) : OnlineManager.SanitizeRelayRoomCode(updatedCode);
                    if (!useLocalNetworkMode && sanitized.Length > 6)
                    {
                        sanitized = sanitized.Substring(0, 6);
                    }
                    onlineRoomCodeInput = sanitized;
                    inlineFormError = "";
                }

                if (AtlasGraphics.Button(OdaLayout.GetJoinPasteButtonRect(refX, refY), "Yapıştır", odaPasteBtn))
                {
                    PlayCue(GameCue.Select);
                    // A paste bypasses the field's 16-character cap, so in LAN mode the stored
                    // code can be longer than anything the user could type.
                    string copyBuffer = GUIUtility.systemCopyBuffer;
                    if (!string.IsNullOrEmpty(copyBuffer))
                    {
                        string cleanPaste = useLocalNetworkMode ? OnlineManager.CleanInvisibleCharacters(copyBuffer) : OnlineManager.SanitizeRelayRoomCode(copyBuffer);
                        if (!useLocalNetworkMode && cleanPaste.Length > 6)
                        {
                            cleanPaste = cleanPaste.Substring(0, 6);
                        }
                        onlineRoomCodeInput = cleanPaste;
                        inlineFormError = "";
                    }
                    else
                    {
                        // This message survives only until the next code edit or tab switch, and
                        // any of the checks below replaces it.
                        inlineFormError = "Pano boş.";
                    }
                }

                AtlasGraphics.Label(OdaLayout.GetJoinTipRect(refX, refY), "Arkadaşının paylaştığı 6 karakterli kodu gir.", odaTipText);

                // As with create, canJoin only picks the button style, and a click always calls
                // TryTriggerJoinRoomFromForm.
                bool canJoin = CanJoinRoomFromForm();
                if (AtlasGraphics.Button(OdaLayout.GetFormMainActionRect(refX, refY), "ODAYA KATIL", canJoin ? odaBtnActionCoral : odaBtnActionDisabled))
                {
                    TryTriggerJoinRoomFromForm();
                }

                // Enter tuşu ile "Odaya Katıl" tetikleme
                if (Event.current.type == EventType.KeyDown)
                {
                    if (Event.current.keyCode == KeyCode.Return || Event.current.keyCode == KeyCode.KeypadEnter)
                    {
                        // The Enter path runs only when CanJoinRoomFromForm passes, which keeps it
                        // from joining with an invalid code.
                        if (CanJoinRoomFromForm())
                        {
                            Event.current.Use();
                            TryTriggerJoinRoomFromForm();
                        }
                    }
                }

                AtlasGraphics.Label(OdaLayout.GetFormFooterNoteRect(refX, refY), "Kodla katılırken hesabına giriş yapman gerekmez.", odaFooterNote);

                // Messages are chosen in priority order: missing name, then empty code, then a
                // short relay code, and inlineFormError appears only when none of these apply. For
                // example, a valid name with the code "AB12" in relay mode shows "(4/6)".
                string errMsg = inlineFormError;
                if (!nameOk)
                {
                    errMsg = "Oyuncu adını yaz.";
                }
                else if (string.IsNullOrEmpty(onlineRoomCodeInput))
                {
                    errMsg = "Arkadaşının paylaştığı kodu yaz.";
                }
                else if (!useLocalNetworkMode && onlineRoomCodeInput.Length < 6)
                {
                    errMsg = $"Oda kodu 6 karakter olmalıdır ({onlineRoomCodeInput.Length}/6).";
                }

                if (!string.IsNullOrEmpty(errMsg))
                {
                    AtlasGraphics.Label(OdaLayout.GetFormErrorRect(refX, refY), errMsg, odaFormError);
                }
            }

            // 3. ALT 3 MADDELİK AÇIKLAMA VE GELİŞMİŞ BAĞLANTI BAĞLANTISI
            GUI.Box(OdaLayout.GetExplanationPanelRect(refX, refY), GUIContent.none, odaExpPanel);
            AtlasGraphics.Label(OdaLayout.GetExplanationTitleRect(refX, refY), "BİRLİKTE FETHEDİN", odaExpTitle);

            GUI.Box(OdaLayout.GetExplanationStepCircleRect(refX, refY, 0), "1", odaStepCircle);
            AtlasGraphics.Label(OdaLayout.GetExplanationStepTitleRect(refX, refY, 0), "Biriniz odayı kursun", odaStepTitle);
            AtlasGraphics.Label(OdaLayout.GetExplanationStepDescRect(refX, refY, 0), "Oda kur sekmesinden kodunuzu oluşturun.", odaStepDesc);

            GUI.Box(OdaLayout.GetExplanationStepCircleRect(refX, refY, 1), "2", odaStepCircle);
            AtlasGraphics.Label(OdaLayout.GetExplanationStepTitleRect(refX, refY, 1), "Diğer ikiniz kodla katılın", odaStepTitle);
            AtlasGraphics.Label(OdaLayout.GetExplanationStepDescRect(refX, refY, 1), "PC veya Android üzerinden aynı odaya bağlanın.", odaStepDesc);

            GUI.Box(OdaLayout.GetExplanationStepCircleRect(refX, refY, 2), "3", odaStepCircle);
            AtlasGraphics.Label(OdaLayout.GetExplanationStepTitleRect(refX, refY, 2), "Hazır olun, maçı başlatın", odaStepTitle);
            AtlasGraphics.Label(OdaLayout.GetExplanationStepDescRect(refX, refY, 2), "Üç kişilik takımınızla üç bota karşı oynayın.", odaStepDesc);

            // The link text shows the current mode, so the player can tell which mode is active
            // without opening the modal.
            string modeDesc = useLocalNetworkMode ? "Gelişmiş bağlantı: [Yerel Ağ Modu]" : "Gelişmiş bağlantı (LAN test modu)";
            if (AtlasGraphics.Button(OdaLayout.GetAdvancedLinkRect(refX, refY), modeDesc, odaAdvLink))
            {
                PlayCue(GameCue.Select);
                // Only the flag is set here; this method does not draw the modal.
                showAdvancedOptionsModal = true;
            }

            AtlasGraphics.Label(OdaLayout.GetBottomSloganRect(refX, refY), "DÜNYA KLASİK", odaBottomSlogan);
        }
    }
}
