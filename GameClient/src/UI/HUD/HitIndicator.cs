/*
 * Flashes a HUD element and plays a sound when the game state holds a new hit-indicator entry
 * fired by the local avatar. Awake hides the element and builds the sound. Each Update scans the
 * table, sets alpha to 1 on a new entry, then fades it out.
 */
using UnityEngine;
using UnityEngine.UI;
using Common.Game;
using GameClient.Audio;
using GameClient.Resources;

namespace GameClient.UI.HUD
{
    public class HitIndicator : MonoBehaviour
    {
        private const float HideSpeed = 1f;

        /// <summary>
        /// Newest createdTime already handled; entries at or before it are skipped, so each entry
        /// triggers at most once.
        /// </summary>
        private float lastIndicatorTime;
        private CanvasGroup canvasGroup;
        private AudioEvent2D hitIndicatorSound;

        private void Awake()
        {
            canvasGroup = GetComponent<CanvasGroup>();
            canvasGroup.alpha = 0;

            hitIndicatorSound = new AudioEvent2D(
                new MultipleAudioHandle(
                    AudioClipStore.Add("hit_indicator", ResourceType.General, 1, false),
                    MixerGroupManager.GetGroup(MixerGroupManager.Group.HitIndicator)
                )
            );
        }

        private void Update()
        {
            ulong localAvatarID = GameMatch.instance.localAvatarID;

            if (localAvatarID != 0)
            {
                GameStateTables tables = GameMatch.instance.gamestate.tables;

                for (int i = 0, cnt = tables.hitIndicator.count; i < cnt; i++)
                {
                    if (tables.hitIndicator.data[i].shooter == localAvatarID && tables.hitIndicator.data[i].createdTime > lastIndicatorTime)
                    {
                        lastIndicatorTime = tables.hitIndicator.data[i].createdTime;
                        canvasGroup.alpha = 1;

                        hitIndicatorSound.AudioHandle.Play(true);
                    }
                }
            }

            // Unscaled time keeps the fade running when the time scale changes; at HideSpeed 1 a
            // full flash fades out in one second.
            canvasGroup.alpha = Mathf.Clamp01(canvasGroup.alpha - HideSpeed * Time.unscaledDeltaTime);
        }
    }
}
