/*
 * Turns a heightfield into two triangular prism brushes per grid cell and traces capsules against
 * the cells a sweep can reach. The heights array is indexed [column,row], and GetPosition maps
 * each grid point through the world transform, so the brushes are stored in world space.
 * TraceCapsule maps the start and end back into grid space only to choose cells. It then traces
 * each candidate brush with the world-space start and sweep and adds every hit to the caller's
 * list.
 */
using System;
using System.Collections.Generic;
using BEPUutilities;

namespace Common.Game.Physics {
	public class PTerrain {
		/// <summary>
		/// Indexed [column, row, triangle]; the last column and the last row are allocated but
		/// never filled.
		/// </summary>
		private Brush[,,] terrainBrushes;
		private AffineTransform worldTransform;
		private AffineTransform invTransform;
		private Vector3 scaleTransform;
		private BoundingBox traceBox;
		private Vector3 traceExtents;
        private PTracer tracer = new PTracer();

		public PTerrain(PhyBepuDesc terrainDesc) {
			// The reciprocal scale converts world sizes into grid units for the cell search; a
			// zero scale component gives infinity here.
			scaleTransform = new Vector3(1.0f / terrainDesc.scale.X, 1.0f / terrainDesc.scale.Y, 1.0f / terrainDesc.scale.Z);
			worldTransform = new AffineTransform(terrainDesc.scale, terrainDesc.orientation, terrainDesc.position);
			AffineTransform.Invert(ref worldTransform, out invTransform);
			MakeTerrainIntoBrushes(terrainDesc.heights.GetLength(0), terrainDesc.heights.GetLength(1), ref terrainDesc.heights);
		}

		/// <summary>
		/// Only grid cells whose box around the start and end positions of the sweep overlaps the
		/// query are traced.
		/// </summary>
		public bool TraceCapsule(float height, float width, ref Vector3 sweep, ref Vector3 startingPosition, IList<RayHit> outputCastResults) {
			Vector3 newStartingPos = startingPosition;
			AffineTransform.Transform(ref startingPosition, ref invTransform, out newStartingPos);
			RayHit hit;
			int i, j, k;
			// height + width bounds the capsule's horizontal reach. Only the X and Z extents feed
			// cell selection, because cells are chosen by X and Z alone.
			float largeSide = height + width;
			traceExtents.X = largeSide * scaleTransform.X;
			traceExtents.Z = largeSide * scaleTransform.Z;
			traceBox.Reset(ref newStartingPos, ref traceExtents);
			Vector3 sweepEnd;
			Vector3.Add(ref startingPosition, ref sweep, out sweepEnd);
			AffineTransform.Transform(ref sweepEnd, ref invTransform, out sweepEnd);
			BoundingBox endBox = traceBox;
			endBox.Reset(ref sweepEnd, ref traceExtents);
			BoundingBox mergedBox;
			BoundingBox.CreateMerged(ref traceBox, ref endBox, out mergedBox);
			traceBox = mergedBox;
			// Truncating and clamping give inclusive cell ranges: Min.X 3.2 and Max.X 5.7 give
			// cells 3 to 6. The upper limit of GetLength minus 2 keeps the loop off the unbuilt
			// last column and row.
			int tMinX = Math.Min(Math.Max((int)(traceBox.Min.X - 0.01f), 0), terrainBrushes.GetLength(0));
			int tMaxX = Math.Min(Math.Max((int)(traceBox.Max.X + 0.51f), 0), terrainBrushes.GetLength(0) - 2);
			int tMinZ = Math.Min(Math.Max((int)(traceBox.Min.Z - 0.01f), 0), terrainBrushes.GetLength(1));
			int tMaxZ = Math.Min(Math.Max((int)(traceBox.Max.Z + 0.51f), 0), terrainBrushes.GetLength(1) - 2);
			bool hitSomething = false;
			for (i = tMinX; i <= tMaxX; i++) {
				for (j = tMinZ; j <= tMaxZ; j++) {
					// Each cell holds two triangles, and every brush that reports a hit adds its
					// own RayHit, so one cast can return several hits.
					for (k = 0; k < 2 /*numTriangles*/; k++) {
						if (tracer.TraceCapsuleThroughBrush(ref terrainBrushes[i, j, k], height, width, ref startingPosition, ref sweep, out hit)) {
							outputCastResults.Add(hit);
							hitSomething = true;
						}
					}
				}
			}
			return hitSomething;
		}

		/// <summary>
		/// brush build
		/// </summary>
		private void MakeTerrainIntoBrushes(int width, int height, ref float [,] heights) {
			int j;
			Vector3 v1, v2, v3;
			terrainBrushes = new Brush[width, height, /*ntriangles*/ 2];
			// i is the row and j the column. Each cell is split along the diagonal from (j+1,i) to
			// (j,i+1) into the triangles (j,i),(j+1,i),(j,i+1) and (j,i+1),(j+1,i),(j+1,i+1).
			for (int i = 0; i < height - 1; i++) {
				for (j = 0; j < width - 1; j++) {
					GetPosition(j, i, heights[j, i], out v1);
					GetPosition(j + 1, i, heights[j + 1, i], out v2);
					GetPosition(j, i + 1, heights[j, i + 1], out v3);
					terrainBrushes[j, i, 0] = MakeBrushFromTriangle(ref v1, ref v2, ref v3);
					GetPosition(j, i + 1, heights[j, i + 1], out v1);
					GetPosition(j + 1, i, heights[j + 1, i], out v2);
					GetPosition(j + 1, i + 1, heights[j + 1, i + 1], out v3);
					terrainBrushes[j, i, 1] = MakeBrushFromTriangle(ref v1, ref v2, ref v3);
				}
			} 
		}
		/// <summary>
		/// In the prism, plane 1 is the triangle itself. Planes 6 to 8 each pass through one edge
		/// and a point at world Y -100 beneath it. Plane 0 caps the top at the highest vertex, and
		/// planes 2 to 5 bound the triangle in X and Z. No plane closes the bottom.
		/// </summary>
		private Brush MakeBrushFromTriangle(ref Vector3 v1, ref Vector3 v2, ref Vector3 v3) {
			Vector3 below1 = new Vector3(v1.X, -100, v1.Z);
			Vector3 below2 = new Vector3(v2.X, -100, v2.Z);
			Vector3 below3 = new Vector3(v3.X, -100, v3.Z);
			Brush brush = new Brush();
			brush.planes = new Plane[9];
			brush.planes[1] = MapPlaneFromPoints(v1, v2, v3);
			brush.planes[6] = MapPlaneFromPoints(v1, below1, v2);
			brush.planes[7] = MapPlaneFromPoints(v2, below2, v3);
			brush.planes[8] = MapPlaneFromPoints(v3, below3, v1);
			BoundingBox bounds = new BoundingBox(v1, v1);
			bounds.AddPoint(ref v2);
			bounds.AddPoint(ref v3);
			brush.planes[0] = new Plane {
				normal = new Vector3(0, 1, 0),
				dist = bounds.Max.Y
			};
			brush.planes[2] = new Plane {
				normal = new Vector3(1, 0, 0),
				dist = bounds.Max.X
			};
			brush.planes[3] = new Plane {
				normal = new Vector3(-1, 0, 0),
				dist = -bounds.Min.X
			};
			brush.planes[4] = new Plane {
				normal = new Vector3(0, 0, 1),
				dist = bounds.Max.Z
			};
			brush.planes[5] = new Plane {
				normal = new Vector3(0, 0, -1),
				dist = -bounds.Min.Z
			};
			brush.aabb = bounds;
			return brush;
		}
		/// <summary>
		/// The normal is (v1-v2)×(v3-v2), so its direction follows the point order. TraceBrush
		/// treats the side a normal points to as outside, so swapping two points turns the plane
		/// inside out. Collinear points give a zero cross product.
		/// </summary>
		private Plane MapPlaneFromPoints(Vector3 v1, Vector3 v2, Vector3 v3) {
			Vector3 edge0, edge1;
			Vector3.Subtract(ref v1, ref v2, out edge0);
			Vector3.Subtract(ref v3, ref v2, out edge1);
			Vector3 normal;
			Vector3.Cross(ref edge0, ref edge1, out normal);
			normal.Normalize();
			float dist = Vector3.Dot(v1, normal);
			return new Plane {
				normal = normal,
				dist = dist
			};
		}
		/// <summary>
		/// The column goes to X, the height to Y and the row to Z before scale, rotation and
		/// position are applied.
		/// </summary>
		public void GetPosition(int columnIndex, int rowIndex, float height, out Vector3 position) {
			position.X = columnIndex;
			position.Y = height;
			position.Z = rowIndex;
			AffineTransform.Transform(ref position, ref worldTransform, out position);
		}
	}
}
