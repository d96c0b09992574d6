/*
 * Computes an axis-aligned bounding box for a sphere that moves along a sweep vector, padded by a
 * margin, and stores a position.
 */
using BEPUutilities;

namespace Common.Game.Physics {
	public class PSphere {
		float radius;
		Vector3 position;

		public float Radius { 
			get => radius;
			set => radius = value;
		}

		public PSphere(float radius) {
			this.radius = radius;
		}

		/// <summary>
		/// The sphere's box is grown by margin on every side and then stretched on each axis only
		/// in the direction of the sweep. Example: X 0, radius 1, margin 0.1, sweep X -3 gives
		/// Min.X -4.1 and Max.X 1.1.
		/// </summary>
		public void GetSweptBoundingBox(ref Vector3 position, ref Vector3 sweep, float margin, out BoundingBox bbox) {
			// Uses the position argument, not the stored field.
			bbox.Min.X = position.X - radius - margin;
			bbox.Min.Y = position.Y - radius - margin;
			bbox.Min.Z = position.Z - radius - margin;
			bbox.Max.X = position.X + radius + margin;
			bbox.Max.Y = position.Y + radius + margin;
			bbox.Max.Z = position.Z + radius + margin;
			if (sweep.X > 0) {
				bbox.Max.X += sweep.X;
			}
			else {
				bbox.Min.X += sweep.X;
			}
			if (sweep.Y > 0) {
				bbox.Max.Y += sweep.Y;
			}
			else {
				bbox.Min.Y += sweep.Y;
			}
			if (sweep.Z > 0) {
				bbox.Max.Z += sweep.Z;
			}
			else {
				bbox.Min.Z += sweep.Z;
			}
		}

		public void RefreshBoxBrush(ref Vector3 position) {
			this.position = position;
		}
	}
}
