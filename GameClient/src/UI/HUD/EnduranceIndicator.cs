/*
 * Shows the local avatar's endurance as a fill bar that fades in as endurance drops. Each frame
 * reads current endurance and the character sheet's maximum from the game state tables, then uses
 * the resulting fraction to set the bar's alpha, fill and tint. Awake has to run first so the
 * CanvasGroup and the "Progress" image are cached.
 */
using UnityEngine;
using UnityEngine.UI;

namespace GameClient.UI.HUD
{
    public class EnduranceIndicator : MonoBehaviour
    {
        const float HideThreshold = 0.7f;

        private CanvasGroup canvasGroup;
        private Image progressImage;

        private float endurancePercent = 1.0f;

        void Awake()
        {
            canvasGroup = GetComponent<CanvasGroup>();
            canvasGroup.alpha = 0.0f;
            progressImage = transform.Find("Progress").GetComponent<Image>();
        }

        void Update()
        {
            // The local avatar's endurance of the character sheet's maximum; full without an avatar.
            var tables = GameMatch.instance.gamestate.tables;
            var endurance = default(Common.Game.Endurance);
            var sheet = default(Common.CharacterSheetParams);
            endurancePercent = tables.endurance.TryGetCopy(GameMatch.instance.localAvatarID, ref endurance) &&
                tables.characterSheetParams.TryGetCopy(GameMatch.instance.localAvatarID, ref sheet) ? endurance.endurance / sheet.endurance : 1.0f;
            // Below HideThreshold the bar is fully opaque; above it, alpha falls linearly to 0 at
            // full endurance, e.g. 0.85 gives 1 - 0.15 / 0.3 = 0.5.
            canvasGroup.alpha = endurancePercent < HideThreshold ? 1.0f : 1.0f - (endurancePercent - HideThreshold) / (1.0f - HideThreshold);
            progressImage.fillAmount = endurancePercent;
            // The tint goes from red at 0 to white at 0.7 and above, e.g. 0.35 gives the colour
            // halfway between them.
            progressImage.color = Color.Lerp(Color.red, Color.white, Mathf.Clamp01(endurancePercent / HideThreshold));
        }
    }
}
