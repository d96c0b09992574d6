using GameClient.Inventory.Weapons;
using UnityEngine;

namespace GameClient.Player
{
    /// <summary>
    /// Sway of the first-person weapon or hands item, which hang under this object. The object
    /// lags behind turns of the camera, leans into sideways moves, bobs while moving and kicks on
    /// each shot, and springs back to rest. As in the UFPS weapon the settings come from, springs
    /// step at a fixed 60 Hz: a soft spring for sway and bob, a stiff one for recoil.
    /// </summary>
    public class WeaponSway : MonoBehaviour
    {
        private const float SpringStep = 1f / 60f;
        /// <summary>
        /// Scales of look and move input to spring forces, and of bob amplitude to metres.
        /// </summary>
        private const float LookForceScale = 0.025f;
        private const float StrafeForceScale = 0.25f;
        private const float MoveForceScale = 0.005f;
        private const float BobScale = 0.001f;

        /// <summary>
        /// Hands items (knife, grenade) have no weapon description; they sway with the defaults.
        /// </summary>
        private static readonly WeaponModelDescription.WeaponSwaySettings ItemSwaySettings = new WeaponModelDescription.WeaponSwaySettings();

        private class Spring
        {
            public Vector3 State;
            public Vector3 Velocity;

            /// <summary>
            /// One step toward rest at zero.
            /// </summary>
            public void Step(float stiffness, float damping)
            {
                Velocity = (Velocity - State * stiffness) * (1f - damping);
                State += Velocity;
            }
        }

        private WeaponModelDescription.WeaponSwaySettings settings = ItemSwaySettings;
        private readonly Spring positionSpring = new Spring();
        private readonly Spring rotationSpring = new Spring();
        private readonly Spring positionRecoilSpring = new Spring();
        private readonly Spring rotationRecoilSpring = new Spring();
        private Quaternion lastLook;
        private bool hasLastLook;
        private float stepTime;
        private float bobPhase;

        public void SetSwaySettings(WeaponModelDescription.WeaponSwaySettings swaySettings)
        {
            settings = swaySettings ?? ItemSwaySettings;
        }

        public void SetItemSwaySettings()
        {
            settings = ItemSwaySettings;
        }

        /// <summary>
        /// Kicks the weapon back by the settings' motion recoil.
        /// </summary>
        public void ApplyRecoil()
        {
            positionRecoilSpring.Velocity += settings.MotionPositionRecoil;
            rotationRecoilSpring.Velocity += settings.MotionRotationRecoil;
        }

        private void LateUpdate()
        {
            var look = transform.parent != null ? transform.parent.rotation : Quaternion.identity;
            if (!hasLastLook)
            {
                lastLook = look;
                hasLastLook = true;
            }

            // Look input: how far the camera turned since the last frame, in degrees.
            var lookEuler = look.eulerAngles;
            var lastLookEuler = lastLook.eulerAngles;
            float yaw = Clamp(Mathf.DeltaAngle(lastLookEuler.y, lookEuler.y) * settings.RotationInputVelocityScale, settings.RotationMaxInputVelocity);
            float pitch = Clamp(Mathf.DeltaAngle(lastLookEuler.x, lookEuler.x) * settings.RotationInputVelocityScale, settings.RotationMaxInputVelocity);
            lastLook = look;

            // Move input: the local avatar's velocity in the camera's frame.
            var avatarDescription = GameMatch.instance != null ? GameMatch.instance.GetAvatarManager().LocalAvatarDescription : null;
            var velocity = avatarDescription != null ? Quaternion.Inverse(look) * avatarDescription.velocity : Vector3.zero;
            var move = velocity * settings.PositionInputVelocityScale;
            if (move.magnitude > settings.PositionMaxInputVelocity)
                move *= settings.PositionMaxInputVelocity / move.magnitude;

            rotationSpring.Velocity += new Vector3(
                -pitch * settings.RotationLookSway.x,
                -yaw * settings.RotationLookSway.y,
                -yaw * settings.RotationLookSway.z) * LookForceScale;
            // Sideways moves roll the weapon; moves in any direction slide it the other way.
            rotationSpring.Velocity += new Vector3(0f, 0f, -move.x * settings.RotationStrafeSway.z) * StrafeForceScale * Time.deltaTime;
            positionSpring.Velocity -= Vector3.Scale(move, settings.PositionWalkSlide) * MoveForceScale * Time.deltaTime;

            stepTime += Time.deltaTime;
            while (stepTime >= SpringStep)
            {
                stepTime -= SpringStep;
                positionSpring.Step(settings.PositionSpringStiffness, settings.PositionSpringDamping);
                rotationSpring.Step(settings.RotationSpringStiffness, settings.RotationSpringDamping);
                positionRecoilSpring.Step(settings.PositionSpring2Stiffness, settings.PositionSpring2Damping);
                rotationRecoilSpring.Step(settings.RotationSpring2Stiffness, settings.RotationSpring2Damping);
            }

            // Bob grows with the squared horizontal speed, up to BobMaxInputVelocity.
            velocity.y = 0f;
            float bobSpeed = Mathf.Min(velocity.sqrMagnitude * settings.BobInputVelocityScale, settings.BobMaxInputVelocity);
            bobPhase += Time.deltaTime * 10f;
            var bob = new Vector3(
                Mathf.Cos(bobPhase * settings.BobRate.x) * settings.BobAmplitude.x,
                Mathf.Cos(bobPhase * settings.BobRate.y) * settings.BobAmplitude.y,
                0f) * bobSpeed * BobScale;

            transform.localPosition = positionSpring.State + positionRecoilSpring.State + bob;
            transform.localRotation = Quaternion.Euler(rotationSpring.State + rotationRecoilSpring.State);
        }

        private static float Clamp(float value, float max)
        {
            return Mathf.Clamp(value, -max, max);
        }
    }
}
