// Stand-in for BEPUphysics v1, written for this repository from what its callers use.
using System.Collections.Generic;
using BEPUutilities;
using BEPUutilities.DataStructures;

namespace BEPUphysics.CollisionShapes {
	/// <summary>A child shape posed relative to the compound's own transform.</summary>
	public struct CompoundShapeEntry {
		public RigidTransform LocalTransform;
		public EntityShape Shape;
	}

	/// <summary>Unlike BEPU, the children are not re-centred on their centre of mass.</summary>
	public class CompoundShape : EntityShape {
		readonly List<CompoundShapeEntry> shapes;

		public ReadOnlyList<CompoundShapeEntry> Shapes { get { return new ReadOnlyList<CompoundShapeEntry>(shapes); } }

		internal override bool RayTest(ref Ray ray, ref RigidTransform transform, float maximumT, out RayHit hit) {
			hit = new RayHit();
			bool found = false;
			float best = maximumT;
			foreach (var entry in shapes) {
				var child = new RigidTransform(
					transform.Position + Quaternion.Transform(entry.LocalTransform.Position, transform.Orientation),
					transform.Orientation * entry.LocalTransform.Orientation);
				RayHit childHit;
				if (entry.Shape != null && entry.Shape.RayTest(ref ray, ref child, best, out childHit)) {
					hit = childHit;
					best = childHit.T;
					found = true;
				}
			}
			return found;
		}
	}
}
