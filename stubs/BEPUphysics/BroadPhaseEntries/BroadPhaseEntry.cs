// Stand-in for BEPUphysics v1, written for this repository from what its callers use.
using System;
using BEPUutilities;
using BEPUphysics.CollisionShapes;

namespace BEPUphysics.BroadPhaseEntries {
	public abstract class BroadPhaseEntry {
		/// <summary>User data; the physics never reads it.</summary>
		public object Tag { get; set; }

		/// <summary>
		/// Nearest hit with T in [0, maximumT] (T measured along ray.Direction). filter has already
		/// accepted this entry; groups apply it to their members too.
		/// </summary>
		internal abstract bool RayCast(ref Ray ray, float maximumT, Func<BroadPhaseEntry, bool> filter, out RayHit hit);
	}

	public abstract class Collidable : BroadPhaseEntry {
		internal CollisionShape shape;

		public CollisionShape Shape { get { return shape; } }
	}
}
