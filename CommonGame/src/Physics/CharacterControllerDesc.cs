/*
 * Describes a character controller: its material reference, stand and crouch heights, radius, and
 * the gravity, acceleration, friction, stop speed, step size, jump height and slope friction used
 * for movement.
 */
using ES;
using ES.Constraints;

namespace Common.Game.Physics {

	public struct CharacterControllerDesc : IComponent {

		[Refer("material")] public ulong material;
		public float standHeight;
		public float crouchHeight;
		public float radius;
		public float gravity;
		public float acceleration;
		public float friction;
		public float stopSpeed;
		public float stepSize;
		public float jumpHeight;
		public float slopeFriction;

	}

}
