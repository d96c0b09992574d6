// Stand-in for BEPUphysics v1, written for this repository from what its callers use.
using BEPUutilities;
using BEPUphysics.CollisionShapes.ConvexShapes;

namespace BEPUphysics.Entities.Prefabs {
	/// <summary>Box of full size width (X) by height (Y) by length (Z), centred on position.</summary>
	public class Box : Entity {
		public Box(Vector3 position, float width, float height, float length, float mass)
			: base(new BoxShape(width, height, length), mass) {
			Position = position;
		}
	}

	public class Sphere : Entity {
		public Sphere(Vector3 position, float radius, float mass)
			: base(new SphereShape(radius), mass) {
			Position = position;
		}
	}

	/// <summary>Upright capsule: length is the distance between the end-cap centres (total height length + 2 radius).</summary>
	public class Capsule : Entity {
		public Capsule(Vector3 position, float length, float radius, float mass)
			: base(new CapsuleShape(length, radius), mass) {
			Position = position;
		}
	}
}
