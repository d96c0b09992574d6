/*
 * Per-entity movement state for an entity with a transformation: position, velocity, wish
 * direction and look rotation, per-direction speed limits, air and stop speeds, input flags, and
 * ground results.
 */
using ES;
using ES.Constraints;
using Common.Game.Physics;
using BEPUutilities;

namespace Common.Game
{
	[Require("transformation")]
	public struct CharacterController : IComponent
	{
        public Vector3  position;
        public Vector3  velocity;
        public Vector2  wishDirection;
        public Quaternion lookRotation;
        public float    speedLimitForward;
        public float    speedLimitSide;
        public float    speedLimitBackward;
        public float    maxAirSpeed;
        public float    stopSpeed;
        public bool     jump;
        public bool     fixedSpeed;
        public bool     freeze;
        public bool     canStand;
        public float    landingFrictionMutiplier;
        public float    shockSpeedDamping;

        /// <summary>
        /// These three fields share names with the StepOffset, FallSpeed and IsOnGround outputs of
        /// PhyCharacterController.
        /// </summary>
        public bool     isOnGround;
        public float    stepOffset;
        public float    fallSpeed;
	}
}
