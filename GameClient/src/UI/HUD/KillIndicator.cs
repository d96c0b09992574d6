/*
 * Flashes a marker each time the local avatar kills someone. Every frame it scans the death log
 * for entries where the local avatar is the killer, the damage type is not ZombieQte and the id is
 * newer than the last one handled; any such entry sets alpha to 1. Alpha then decays at HideSpeed
 * per second, so a flash fades out over one second.
 */
using UnityEngine;
using GameClient.Audio;

namespace GameClient.UI.HUD
{
    public class KillIndicator : MonoBehaviour
    {
        const float HideSpeed = 1.0f;

        /// <summary>
        /// Highest death log id already flashed. Only ids above it trigger, so each log entry
        /// flashes at most once.
        /// </summary>
        private ulong lastIndicatorId = 0;
        private CanvasGroup canvasGroup;
        private AudioEvent2D killIndicatorSound;

        void Awake()
        {
            canvasGroup = GetComponent<CanvasGroup>();
            canvasGroup.alpha = 0.0f;
        }

        void Update()
        {
            ulong localAvatarId = GameMatch.instance.localAvatarID;
            Common.Game.GameStateTables tables = GameMatch.instance.gamestate.tables;
            int count = tables.deathLog.count;
            for (int i = 0; i < count; i++)
            {
                Common.Game.DeathLog dLog = tables.deathLog.data[i];
                if (dLog.killerAvatarId == localAvatarId && dLog.dmgType != Common.Game.Damage.DamageType.ZombieQte && tables.deathLog.ids[i] > lastIndicatorId)
                {
                    lastIndicatorId = tables.deathLog.ids[i];
                    canvasGroup.alpha = 1.0f;
                }
            }

            // The decay is applied in the same frame as a new flash, so the marker starts just
            // below full opacity.
            canvasGroup.alpha = Mathf.Clamp01(canvasGroup.alpha - HideSpeed * Time.unscaledDeltaTime);
        }
    }
}
