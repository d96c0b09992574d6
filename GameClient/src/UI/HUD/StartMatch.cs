/*
 * Requests the local player's respawn automatically at match start. Awake clears the static flag
 * and starts a coroutine. The coroutine waits until GameMatch and its local input exist and the
 * respawn time is at most 0. It then sets the respawn input every frame until a local avatar id is
 * assigned, and finally sets isUserRespawned.
 */
using System.Collections;
using UnityEngine;

namespace GameClient.UI.HUD
{
    public sealed class StartMatch : MonoBehaviour
    {
        /// <summary>
        /// Static, so it is shared by all instances; each Awake resets it to false.
        /// </summary>
        public static bool isUserRespawned = false;

        private void Awake()
        {
            isUserRespawned = false;
            StartCoroutine(UpdateInput());
        }

        private IEnumerator UpdateInput()
        {
            while (GameMatch.instance == null || GameMatch.instance.localInput == null || !RespawnAllowed())
            {
                yield return null;
            }
            while (GameMatch.instance.localAvatarID == 0)
            {
                // The respawn request is repeated each frame until the avatar id becomes non-zero.
                GameMatch.instance.localInput.respawn = true;
                yield return null;
            }
            isUserRespawned = true;
        }

        private bool RespawnAllowed()
        {
            return GameMatch.instance.GetRespawnTime() <= 0;
        }
    }
}
