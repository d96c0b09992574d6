using UnityEngine;

namespace GameClient.Player
{
    /// <summary>
    /// Head bob of the first-person camera: while the local avatar moves, this object (between the
    /// camera root and the recoil object) sways sideways, bobs up and down at twice that rate and
    /// rolls a little. Walking bobs gently; every other move (the strafe settings) bobs harder.
    /// </summary>
    public class CameraSway : MonoBehaviour
    {
        private struct Settings
        {
            /// <summary>
            /// Sideways sway cycles per second at full speed.
            /// </summary>
            public float rate;

            /// <summary>
            /// Sideways and vertical travel in metres, roll in degrees, at full speed.
            /// </summary>
            public Vector3 amplitude;
        }

        private static readonly Settings WalkSettings = new Settings { rate = 0.9f, amplitude = new Vector3(0.01f, 0.015f, 0.3f) };
        private static readonly Settings StrafeSettings = new Settings { rate = 1.2f, amplitude = new Vector3(0.02f, 0.025f, 0.8f) };

        /// <summary>
        /// Horizontal speed, in metres per second, at which the sway is full.
        /// </summary>
        private const float FullSwaySpeed = 6f;

        private Settings settings = WalkSettings;
        private Transform m_Transform;
        private float phase;
        private float weight;

        public Transform Transform
        {
            get
            {
                if (m_Transform == null)
                    m_Transform = transform;
                return m_Transform;
            }
        }

        public void SetWalkSettings()
        {
            settings = WalkSettings;
        }

        public void SetStrafeSettings()
        {
            settings = StrafeSettings;
        }

        private void LateUpdate()
        {
            var avatarDescription = GameMatch.instance != null ? GameMatch.instance.GetAvatarManager().LocalAvatarDescription : null;
            var velocity = avatarDescription != null ? avatarDescription.velocity : Vector3.zero;
            velocity.y = 0f;

            // The sway fades in and out instead of stopping dead when the avatar stops.
            weight = Mathf.MoveTowards(weight, Mathf.Clamp01(velocity.magnitude / FullSwaySpeed), Time.deltaTime * 4f);
            phase += Time.deltaTime * settings.rate * weight * 2f * Mathf.PI;

            var sin = Mathf.Sin(phase);
            Transform.localPosition = new Vector3(sin * settings.amplitude.x, Mathf.Sin(2f * phase) * settings.amplitude.y, 0f) * weight;
            Transform.localRotation = Quaternion.Euler(0f, 0f, sin * settings.amplitude.z * weight);
        }
    }
}
