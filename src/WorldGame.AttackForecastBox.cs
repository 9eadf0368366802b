/*
 * Draws an attack forecast panel and exposes two flags for the match sidebar's mode. The panel
 * fills and outlines the box and adds a header. When both dice counts are valid, it lists outcomes
 * from AttackForecast.ForDice with their chances. Otherwise it shows a hint. The two flags read
 * model state and turn ownership, so a sidebar can choose its mode.
 */
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using Unity.Netcode;
using Unity.Services.Multiplayer;
using Unity.Services.Authentication;
using Unity.Services.Core;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine.SceneManagement;

namespace BraleMex {
public partial class WorldGame : MonoBehaviour
{
    void DrawAttackForecastBox(Rect boxRect, int aDice, int dDice)
    {
        Fill(boxRect, new Color32(11, 41, 51, 240));
        DrawRectOutline(boxRect, new Color(V1Theme.BrassEdge.r, V1Theme.BrassEdge.g, V1Theme.BrassEdge.b, 0.45f), 1f);

        var head = new GUIStyle(v1Small) { fontSize = 12, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
        head.normal.textColor = GameplayLayout.MetalGold;
        AtlasGraphics.Label(new Rect(boxRect.x + 14f, boxRect.y + 6f, boxRect.width - 28f, 18f), "BU ATIŞIN OLASILIKLARI", head);

        // A dice count of zero or less on either side skips the forecast and shows the hint.
        if (aDice >= 1 && dDice >= 1)
        {
            var fc = AttackForecast.ForDice(aDice, dDice);
            var body = new GUIStyle(v1Small) { fontSize = 13, alignment = TextAnchor.MiddleLeft };
            body.normal.textColor = GameplayLayout.TextPrimary;
            var pct = new GUIStyle(v1Small) { fontSize = 13, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleRight };
            pct.normal.textColor = GameplayLayout.TextSecondary;

            // At most three rows are drawn, and fewer if the forecast has fewer outcomes. Rows
            // start 26 px below the top and are 22 px apart.
            int rowCount = Mathf.Min(3, fc.outcomes.Count);
            float rowY = boxRect.y + 26f;
            for (int i = 0; i < rowCount; i++)
            {
                var o = fc.outcomes[i];
                // When both sides lose, the text shows only attackLoss. Any other case falls to
                // the attacker text, so zero losses on both sides reads as an attacker loss of 0.
                string desc = o.attackLoss == 0 && o.defenseLoss > 0
                    ? "Savunan " + o.defenseLoss + " kayıp"
                    : o.attackLoss > 0 && o.defenseLoss > 0
                        ? "İki taraf " + o.attackLoss + " kayıp"
                        : "Saldıran " + o.attackLoss + " kayıp";
                double percentValue = fc.Probability(o) * 100.0;
                // For example, a probability of 0.3748 gives 37.48, then "37.5", then "%37,5". The
                // invariant culture fixes the dot before it becomes a comma.
                string pctText = "%" + percentValue.ToString("F1", CultureInfo.InvariantCulture).Replace('.', ',');
                AtlasGraphics.Label(new Rect(boxRect.x + 14f, rowY, boxRect.width - 80f, 20f), desc, body);
                AtlasGraphics.Label(new Rect(boxRect.xMax - 70f, rowY, 56f, 20f), pctText, pct);
                rowY += 22f;
            }
        }
        else
        {
            var hint = new GUIStyle(v1Small) { fontSize = 12, alignment = TextAnchor.MiddleCenter };
            hint.normal.textColor = GameplayLayout.TextMuted;
            AtlasGraphics.Label(new Rect(boxRect.x + 10f, boxRect.y + 36f, boxRect.width - 20f, 40f), "Hedef seçildiğinde tek atış olasılıkları hesaplanır.", hint);
        }
    }

    /// <summary>
    /// A winner of 0 or more counts as finished even if the phase is not yet Finished.
    /// </summary>
    public bool IsMatchFinishedSidebarActive => model != null && model.State != null &&
        (model.State.phase == Phase.Finished || model.State.winner >= 0);

    public bool IsSpectatorSidebarActive => !IsMatchFinishedSidebarActive &&
        ((isOnlineMatch && !IsOnlineMyTurn()) || (!isOnlineMatch && ComputerTurn));
}
}
