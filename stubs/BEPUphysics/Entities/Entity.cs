// Stand-in for BEPUphysics v1, written for this repository from what its callers use.
using System.Threading;
using BEPUutilities;
using BEPUphysics.BroadPhaseEntries.MobileCollidables;
using BEPUphysics.CollisionShapes;
using BEPUphysics.CollisionShapes.ConvexShapes;
using BEPUphysics.Materials;

namespace BEPUphysics.Entities {
	/// <summary>
	/// A body: pose, velocities and a shape. Mass above zero makes it dynamic (gravity and damping
	/// apply in Space.Update); otherwise it is kinematic. There is no collision response.
	/// </summary>
	public class Entity : ISpaceObject {
		static long nextInstanceId;

		internal Space space;

		public Entity(EntityShape shape, float mass) {
			InstanceId = Interlocked.Increment(ref nextInstanceId);
			Mass = mass;
			CollisionInformation = shape is ConvexShape convex ? new ConvexCollidable(convex) : new EntityCollidable(shape);
			CollisionInformation.entity = this;
		}

		public long InstanceId { get; }
		public EntityCollidable CollisionInformation { get; }
		public float Mass { get; set; }

		/// <summary>Centre of the entity; the shape sits at Position + CollisionInformation.LocalPosition (rotated).</summary>
		public Vector3 Position { get; set; }
		public Quaternion Orientation { get; set; } = Quaternion.Identity;
		public Vector3 LinearVelocity { get; set; }
		/// <summary>Radians per second about each world axis.</summary>
		public Vector3 AngularVelocity { get; set; }
		/// <summary>Fraction of linear velocity removed per second (BEPU's default 0.03).</summary>
		public float LinearDamping { get; set; } = 0.03f;
		/// <summary>Fraction of angular velocity removed per second (BEPU's default 0.15).</summary>
		public float AngularDamping { get; set; } = 0.15f;
		public Material Material { get; set; } = new Material(0.6f, 0.3f, 0f);
	}
}
