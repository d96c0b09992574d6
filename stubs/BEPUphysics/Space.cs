// Stand-in for BEPUphysics v1, written for this repository from what its callers use.
// No dynamics engine: Update integrates velocities (gravity and damping for dynamic entities); a
// dynamic entity's move that meets a static object stops there and bounces. RayCast is exact
// against every added object.
using System;
using System.Collections.Generic;
using BEPUutilities;
using BEPUutilities.DataStructures;
using BEPUphysics.BroadPhaseEntries;
using BEPUphysics.Entities;
using BEPUphysics.OtherSpaceStages;

namespace BEPUphysics {
	/// <summary>Something that can be added to a Space: an Entity or a StaticCollidable.</summary>
	public interface ISpaceObject {
	}

	public struct RayCastResult {
		public RayHit HitData;
		/// <summary>The object added to the Space that was hit (an entity's CollisionInformation, or the StaticGroup / StaticMesh / Terrain).</summary>
		public BroadPhaseEntry HitObject;

		public RayCastResult(RayHit hitData, BroadPhaseEntry hitObject) {
			HitData = hitData;
			HitObject = hitObject;
		}
	}

	public class Space {
		/// <summary>Step used by Update(); BEPU's default time step.</summary>
		const float DefaultTimeStep = 1f / 60f;

		readonly List<Entity> entities = new List<Entity>();
		readonly List<StaticCollidable> statics = new List<StaticCollidable>();
		readonly List<Entity> characterControllers = new List<Entity>();

		public ForceUpdater ForceUpdater { get; } = new ForceUpdater();

		public ReadOnlyList<Entity> Entities { get { return new ReadOnlyList<Entity>(entities); } }

		/// <summary>
		/// Not in BEPU: the character-controller bodies of this space. Nothing in this stand-in
		/// creates character controllers, so it is always empty.
		/// </summary>
		public ReadOnlyList<Entity> phyCharacterControllers { get { return new ReadOnlyList<Entity>(characterControllers); } }

		/// <summary>Adds an Entity or StaticCollidable; throws if it already belongs to a space.</summary>
		public void Add(ISpaceObject spaceObject) {
			if (spaceObject is Entity entity) {
				if (entity.space != null) {
					throw new ArgumentException("The entity already belongs to a space.");
				}
				entity.space = this;
				entities.Add(entity);
			} else if (spaceObject is StaticCollidable collidable) {
				if (collidable.space != null) {
					throw new ArgumentException("The collidable already belongs to a space.");
				}
				collidable.space = this;
				statics.Add(collidable);
			} else {
				throw new ArgumentException("Unsupported space object: " + spaceObject);
			}
		}

		/// <summary>Removes an object added to this space; throws if it is not in it.</summary>
		public void Remove(ISpaceObject spaceObject) {
			if (spaceObject is Entity entity && entity.space == this) {
				entity.space = null;
				entities.Remove(entity);
			} else if (spaceObject is StaticCollidable collidable && collidable.space == this) {
				collidable.space = null;
				statics.Remove(collidable);
			} else {
				throw new ArgumentException("The object does not belong to this space.");
			}
		}

		public void Update() {
			Update(DefaultTimeStep);
		}

		/// <summary>
		/// Advances every entity by dt seconds: dynamic ones (Mass > 0) gain gravity and lose the
		/// damped fraction of their velocities; all move by their velocities, dynamic ones stopping
		/// at the static objects in their way. No collisions between entities.
		/// </summary>
		public void Update(float dt) {
			if (dt <= 0f) {
				return;
			}
			Vector3 gravity = ForceUpdater.Gravity;
			foreach (var entity in entities) {
				Vector3 linear = entity.LinearVelocity;
				Vector3 angular = entity.AngularVelocity;
				if (entity.Mass > 0f) {
					linear += gravity * dt;
					linear *= (float)Math.Pow(Math.Max(0f, 1f - entity.LinearDamping), dt);
					angular *= (float)Math.Pow(Math.Max(0f, 1f - entity.AngularDamping), dt);
					entity.LinearVelocity = linear;
					entity.AngularVelocity = angular;
				}
				// a dynamic entity stops where its move meets a static object, its velocity reflected
				// off the surface by its material's bounciness
				RayCastResult hit;
				if (entity.Mass > 0f && linear.LengthSquared() > 0f && RayCast(new Ray(entity.Position, linear * dt), 1f, e => !(e is BroadPhaseEntries.MobileCollidables.EntityCollidable c) || c.entity == null, out hit)) {
					Vector3 normal = Vector3.Normalize(hit.HitData.Normal);
					Vector3 along = normal * Vector3.Dot(linear, normal);
					entity.Position += linear * dt * hit.HitData.T + normal * 0.01f;
					entity.LinearVelocity = linear - along - along * entity.Material.Bounciness;
				} else {
					entity.Position += linear * dt;
				}
				entity.Orientation = Integrate(entity.Orientation, angular, dt);
			}
		}

		static Quaternion Integrate(Quaternion q, Vector3 angular, float dt) {
			if (angular.LengthSquared() == 0f) {
				return q;
			}
			// q' = (0.5 dt w) * q, then renormalize.
			var spin = new Quaternion(angular.X * 0.5f * dt, angular.Y * 0.5f * dt, angular.Z * 0.5f * dt, 0) * q;
			var result = new Quaternion(q.X + spin.X, q.Y + spin.Y, q.Z + spin.Z, q.W + spin.W);
			float length = (float)Math.Sqrt(result.X * result.X + result.Y * result.Y + result.Z * result.Z + result.W * result.W);
			return length > 0f ? new Quaternion(result.X / length, result.Y / length, result.Z / length, result.W / length) : q;
		}

		/// <summary>Nearest hit along the ray with T in [0, maximumLength] (T in units of ray.Direction).</summary>
		public bool RayCast(Ray ray, float maximumLength, out RayCastResult result) {
			return RayCast(ray, maximumLength, null, out result);
		}

		/// <summary>
		/// Like RayCast, testing only objects filter accepts (it is asked about each object added
		/// to the space, entities by their CollisionInformation, and each member of a StaticGroup).
		/// </summary>
		public bool RayCast(Ray ray, float maximumLength, Func<BroadPhaseEntry, bool> filter, out RayCastResult result) {
			result = new RayCastResult();
			if (ray.Direction.LengthSquared() == 0f || !(maximumLength >= 0f)) {
				return false;
			}
			bool found = false;
			float best = maximumLength;
			foreach (var collidable in statics) {
				Consider(collidable, ref ray, ref best, filter, ref found, ref result);
			}
			foreach (var entity in entities) {
				Consider(entity.CollisionInformation, ref ray, ref best, filter, ref found, ref result);
			}
			return found;
		}

		static void Consider(BroadPhaseEntry entry, ref Ray ray, ref float best, Func<BroadPhaseEntry, bool> filter, ref bool found, ref RayCastResult result) {
			if (filter != null && !filter(entry)) {
				return;
			}
			RayHit hit;
			if (entry.RayCast(ref ray, best, filter, out hit)) {
				best = hit.T;
				found = true;
				result = new RayCastResult(hit, entry);
			}
		}
	}
}
