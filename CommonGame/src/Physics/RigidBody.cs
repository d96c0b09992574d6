/*
 * Holds a rigid body's shape reference, mass, and linear and angular damping.
 */
using ES;
using ES.Constraints;

namespace Common.Game.Physics {

	public struct RigidBody : IComponent {

		[Refer("shape")] public ulong shape;
		public float mass;
		public float linearDamping;
		public float angularDamping;

	}

}
