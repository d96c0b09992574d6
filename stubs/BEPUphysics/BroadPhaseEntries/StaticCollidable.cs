// Stand-in for BEPUphysics v1, written for this repository from what its callers use.
using System;
using System.Collections.Generic;
using BEPUutilities;
using BEPUphysics.Materials;

namespace BEPUphysics.BroadPhaseEntries {
	public abstract class StaticCollidable : Collidable, ISpaceObject {
		public Material Material { get; set; } = new Material(0.6f, 0.3f, 0f);

		internal Space space;
	}

	/// <summary>A fixed set of collidables added to a Space as one object.</summary>
	public class StaticGroup : StaticCollidable {
		readonly List<Collidable> collidables;

		public StaticGroup(IList<Collidable> collidables) {
			this.collidables = new List<Collidable>(collidables);
		}

		/// <summary>Tests every member the filter accepts; the hit object reported by Space is the group.</summary>
		internal override bool RayCast(ref Ray ray, float maximumT, Func<BroadPhaseEntry, bool> filter, out RayHit hit) {
			hit = new RayHit();
			bool found = false;
			float best = maximumT;
			foreach (var collidable in collidables) {
				if (collidable == null || (filter != null && !filter(collidable))) {
					continue;
				}
				RayHit memberHit;
				if (collidable.RayCast(ref ray, best, filter, out memberHit)) {
					hit = memberHit;
					best = memberHit.T;
					found = true;
				}
			}
			return found;
		}
	}
}
