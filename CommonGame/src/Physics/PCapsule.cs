/*
 * Keeps a capsule's size together with a ten-plane brush that stands in for the capsule when other
 * shapes are traced against it. The constructor builds the planes around the origin.
 * RefreshBoxBrush must then be called with the capsule's position to move the planes and AABB
 * there, because PhyScene overlap-tests and traces against this brush. GetSweptBoundingBox returns
 * the box that a cast from a position must stay inside, which PhyScene uses to choose what to
 * trace.
 */
using BEPUutilities;

namespace Common.Game.Physics {
	public class PCapsule {
		/// <summary>
		/// Public so PhyScene can pass it by reference to the tracer and read its AABB.
		/// </summary>
		public Brush brush;
		private float radius;
		float halfHeight;
		#region Properties
		public float HalfHeight {
			get { return halfHeight; }
			set { halfHeight = value; }
		}
		public float Height {
			get { return halfHeight * 2f; }
		}
		public float Radius {
			get { return radius; }
			set { radius = value; }
		}
		public Vector3 Extents { get; private set; }
		#endregion
		/// <summary>
		/// Later changes to HalfHeight or Radius reach the brush only through the distances the
		/// next RefreshBoxBrush call writes.
		/// </summary>
		public PCapsule(float capsuleHalfHeight, float radius) {
			HalfHeight = capsuleHalfHeight;
			Radius = radius;
			InitBoxBrush();
		}
		/// <summary>
		/// Starts from the capsule's box at position, padded by margin, then grows on each axis
		/// only the side the sweep moves toward. Example: X 0, radius 0.5, margin 0.002 and sweep.X
		/// -2 give Min.X -2.502 and Max.X 0.502.
		/// </summary>
		public void GetSweptBoundingBox(ref Vector3 position, ref Vector3 sweep, float margin, out BoundingBox bbox) {
			bbox.Min.X = position.X - radius - margin;
			bbox.Min.Y = position.Y - halfHeight - margin;
			bbox.Min.Z = position.Z - radius - margin;
			bbox.Max.X = position.X + radius + margin;
			bbox.Max.Y = position.Y + halfHeight + margin;
			bbox.Max.Z = position.Z + radius + margin;
			if (sweep.X > 0f) {
				bbox.Max.X += sweep.X;
			} else {
				bbox.Min.X += sweep.X;
			}
			if (sweep.Y > 0f) {
				bbox.Max.Y += sweep.Y;
			} else {
				bbox.Min.Y += sweep.Y;
			}
			if (sweep.Z > 0f) {
				bbox.Max.Z += sweep.Z;
			} else {
				bbox.Min.Z += sweep.Z;
			}
		}
		/// <summary>
		/// Each plane's distance becomes its origin distance from InitBoxBrush plus the dot of
		/// position with its normal. For plane 0, whose normal is -X, that gives radius -
		/// position.X. The normals are left as built.
		/// </summary>
		public void RefreshBoxBrush(ref Vector3 position) {
			brush.aabb.Min.X = position.X - radius;
			brush.aabb.Min.Y = position.Y - halfHeight;
			brush.aabb.Min.Z = position.Z - radius;
			brush.aabb.Max.X = position.X + radius;
			brush.aabb.Max.Y = position.Y + halfHeight;
			brush.aabb.Max.Z = position.Z + radius;
			brush.planes[0].dist = radius - position.X;
			brush.planes[1].dist = radius + position.X;
			brush.planes[2].dist = radius + halfHeight - position.Y;
			brush.planes[3].dist = radius + halfHeight + position.Y;
			brush.planes[4].dist = radius - position.Z;
			brush.planes[5].dist = radius + position.Z;
			brush.planes[6].dist = radius + Vector3.Dot(position, brush.planes[6].normal);
			brush.planes[7].dist = radius + Vector3.Dot(position, brush.planes[7].normal);
			brush.planes[8].dist = radius + Vector3.Dot(position, brush.planes[8].normal);
			brush.planes[9].dist = radius + Vector3.Dot(position, brush.planes[9].normal);
		}

		/// <summary>
		/// Initialised basic brush planes, outwards facing normals
		/// AABB and push off planes stay constant, body settings changes
		/// </summary>
		private void InitBoxBrush() {
            brush = new Brush();
			// brush plane sides
			brush.planes = new Plane[10];
			Vector3 norm = new Vector3();
			// bbox
			BoundingBox bbox = new BoundingBox();
			bbox.Min = new Vector3(-radius, -halfHeight, -radius);
			bbox.Max = new Vector3(radius, halfHeight, radius);
			// x -
			norm.Clear();
			// The side planes sit at distance radius, while the two Y planes sit at radius +
			// halfHeight.
			norm.X = -1f;
			brush.planes[0].normal = norm;
			brush.planes[0].dist = radius;
			// x +
			norm.Clear();
			norm.X = 1f;
			brush.planes[1].normal = norm;
			brush.planes[1].dist = radius;
			// y -
			norm.Clear();
			norm.Y = -1f;
			brush.planes[2].normal = norm;
			brush.planes[2].dist = radius + halfHeight;
			// y +
			norm.Clear();
			norm.Y = 1f;
			brush.planes[3].normal = norm;
			brush.planes[3].dist = radius + halfHeight;
			// z -
			norm.Clear();
			norm.Z = -1f;
			brush.planes[4].normal = norm;
			brush.planes[4].dist = radius;
			// z +
			norm.Clear();
			norm.Z = 1f;
			brush.planes[5].normal = norm;
			brush.planes[5].dist = radius;
			// 45
			norm.Clear();
			// With X and Z both at 0.7071068 the normal has unit length, so these four planes cut
			// the box's corners in the horizontal plane at the same distance radius.
			norm.X = 0.7071068f;
			norm.Z = 0.7071068f;
			brush.planes[6].normal = norm;
			brush.planes[6].dist = radius;
			// 135
			norm.Clear();
			norm.X = -0.7071068f;
			norm.Z = 0.7071068f;
			brush.planes[7].normal = norm;
			brush.planes[7].dist = radius;
			// 225
			norm.Clear();
			norm.X = -0.7071068f;
			norm.Z = -0.7071068f;
			brush.planes[8].normal = norm;
			brush.planes[8].dist = radius;
			// 315
			norm.Clear();
			norm.X = 0.7071068f;
			norm.Z = -0.7071068f;
			brush.planes[9].normal = norm;
			brush.planes[9].dist = radius;
			brush.aabb = bbox;
		}
	}
}
