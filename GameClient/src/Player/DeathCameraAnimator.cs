/*
 * Drives a death camera around the point where the player died. Each frame it first picks a
 * target: the killer's current position while the avatar manager can still resolve the killer.
 * Otherwise it uses a fixed point below and beside the death position. The camera is then eased
 * toward a spot behind the death point, opposite the target. That spot is pulled in when geometry
 * is in the way, and the camera turns to face the target.
 */
using UnityEngine;
using GameClient.Managers.Game;

namespace GameClient.Player
{
    public class DeathCameraAnimator : MonoBehaviour
    {
        public Vector3 deathPosition = Vector3.zero;
        public ulong killerId;
        public AvatarManager avatarManager;

        private Vector3 cameraTarget = Vector3.zero;
        private Vector3 deathPositionOffset = new Vector3(0, 1f, 0);
        private Quaternion deathDirectionOffset = Quaternion.Euler(15, 0, 0);
        /// <summary>
        /// Stays true once the killer was found, so if the killer later disappears the camera keeps
        /// the last known killer position rather than snapping to the fallback.
        /// </summary>
        private bool killerExisted = false;

        private const float cameraDistance = 7.5f;

        private const float CameraRotateSpeed = 3.5f;
        private const float CameraMoveSpeed = 1.55f;

        public void Update()
        {
            // A `killerId` of 0 means there is no killer to track.
            if(killerId != 0)
            {
                var killer = avatarManager.GetAvatarDescription(killerId);
                if(killer != null)
                {
                    cameraTarget = killer.transform.position;
                    killerExisted = true;
                }
            }
            if(!killerExisted)
            {
                // Worked example: with target death+(5,-4,5), the ray direction is (-5,4,-5)/8.12.
                // An unobstructed camera then ends near death+(-4.62, 4.69, -4.62), up and back,
                // looking down.
                cameraTarget = deathPosition + new Vector3(5, -4, 5);
            }
            UpdateCameraTransform();
        }

        public void UpdateCameraTransform()
        {
            var cameraPos = deathPosition + deathPositionOffset;
            Vector3 endPos = Vector3.zero;
            // The camera is placed on the side of the death point that faces away from the target,
            // so both the body and the target stay in view.
            var hitDirection = (deathPosition - cameraTarget).normalized;
            RaycastHit hit;
            // The cast starts 1 unit above the death point and stops at the first collider within
            // 7.5 units, which keeps the camera from going through walls.
            if(UnityEngine.Physics.Raycast(cameraPos, hitDirection, out hit, cameraDistance))
            {
                endPos = hit.point;
            }
            else
            {
                endPos = cameraPos + hitDirection * cameraDistance;
            }
            var lookQuaternion = Quaternion.LookRotation(cameraTarget - deathPosition) * deathDirectionOffset;
            // A blend factor of speed times deltaTime eases toward the goal each frame instead of
            // reaching it. For example, at 60 fps rotation closes about 5.8% of the gap per frame.
            transform.rotation = Quaternion.Slerp(
                transform.rotation,
                lookQuaternion,
                CameraRotateSpeed * Time.deltaTime
            );
            transform.position  = Vector3.Lerp(
                transform.position,
                endPos,
                CameraMoveSpeed * Time.deltaTime
            );
        }
    }
}
