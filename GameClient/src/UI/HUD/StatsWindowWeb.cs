/*
 * Desktop statistics window shown while Tab is held: it fades in at 13 per second and refreshes
 * teams 1 and 2 every frame. When Tab is released it fades out at 7 per second, and the team info
 * is no longer refreshed.
 */
using UnityEngine;
using UnityEngine.UI;

namespace GameClient.UI.HUD
{
    public sealed class StatsWindowWeb : StatsWindow
    {
        private void Update()
        {
            if (Input.GetKey(KeyCode.Tab))
            {
                canvasGroup.alpha = Mathf.Min(canvasGroup.alpha + 13.0f * Time.unscaledDeltaTime, 1.0f);
                updateTeamInfo(this, 1ul);
                updateTeamInfo(this, 2ul);
            }
            else
            {
                canvasGroup.alpha = Mathf.Max(canvasGroup.alpha - 7.0f * Time.unscaledDeltaTime, 0.0f);
            }
        }
    }
}
