// Stand-in for BEPUphysics v1, written for this repository from what its callers use.
using System;
using BEPUutilities;
using BEPUphysics.CollisionShapes;
using BEPUphysics.CollisionShapes.ConvexShapes;
using BEPUphysics.Entities;

namespace BEPUphysics.BroadPhaseEntries.MobileCollidables {
	/// <summary>
	/// The collision part of an entity, or a free-standing posed shape (as PhyBepu builds for a
	/// StaticGroup). When owned by an entity, WorldTransform is the entity's pose with the shape
	/// offset by LocalPosition (rotated by the orientation); setting it moves the entity.
	/// </summary>
	public class EntityCollidable : Collidable {
		internal Entity entity;
		RigidTransform worldTransform = new RigidTransform(new Vector3(), Quaternion.Identity);

		public EntityCollidable(EntityShape shape) {
			this.shape = shape;
		}

		public new EntityShape Shape { get { return (EntityShape)shape; } }

		/// <summary>Offset of the shape from the owning entity's Position, in the entity's local frame.</summary>
		public Vector3 LocalPosition { get; set; }

		public RigidTransform WorldTransform {
			get {
				if (entity == null) {
					return worldTransform;
				}
				return new RigidTransform(entity.Position + Quaternion.Transform(LocalPosition, entity.Orientation), entity.Orientation);
			}
			set {
				if (entity == null) {
					worldTransform = value;
					return;
				}
				entity.Orientation = value.Orientation;
				entity.Position = value.Position - Quaternion.Transform(LocalPosition, value.Orientation);
			}
		}

		internal override bool RayCast(ref Ray ray, float maximumT, Func<BroadPhaseEntry, bool> filter, out RayHit hit) {
			RigidTransform transform = WorldTransform;
			if (shape == null) {
				hit = new RayHit();
				return false;
			}
			return Shape.RayTest(ref ray, ref transform, maximumT, out hit);
		}
	}

	public class ConvexCollidable : EntityCollidable {
		public ConvexCollidable(ConvexShape shape) : base(shape) {
		}
	}

	public class ConvexCollidable<T> : ConvexCollidable where T : ConvexShape {
		public ConvexCollidable(T shape) : base(shape) {
		}
	}
}
