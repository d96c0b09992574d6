// Stand-in for BEPUphysics v1, written for this repository from what its callers use.
using BEPUutilities;

namespace BEPUphysics.CollisionShapes {
	public abstract class CollisionShape {
	}

	/// <summary>A shape that can be posed by a RigidTransform (entities, convex collidables, compound children).</summary>
	public abstract class EntityShape : CollisionShape {
		/// <summary>
		/// Ray test against the shape placed at transform. T is measured along ray.Direction
		/// (Location = Position + T * Direction) and must lie in [0, maximumT].
		/// </summary>
		internal abstract bool RayTest(ref Ray ray, ref RigidTransform transform, float maximumT, out RayHit hit);
	}
}
