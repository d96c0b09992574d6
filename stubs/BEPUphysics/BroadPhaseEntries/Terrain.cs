// Stand-in for BEPUphysics v1, written for this repository from what its callers use.
using System;
using BEPUutilities;
using BEPUphysics.CollisionShapes;

namespace BEPUphysics.BroadPhaseEntries {
	/// <summary>
	/// Height field placed by WorldTransform. Cell (i, j) spans local x in [i, i+1], z in [j, j+1]
	/// and is split into the triangles (i,j)(i+1,j)(i,j+1) and (i,j+1)(i+1,j)(i+1,j+1), the same
	/// split as the repository's PTerrain. Double-sided.
	/// </summary>
	public class Terrain : StaticCollidable {
		AffineTransform worldTransform;
		AffineTransform inverseTransform;

		public Terrain(TerrainShape shape, AffineTransform worldTransform) {
			this.shape = shape;
			WorldTransform = worldTransform;
		}

		public new TerrainShape Shape { get { return (TerrainShape)shape; } }

		public AffineTransform WorldTransform {
			get { return worldTransform; }
			set {
				worldTransform = value;
				AffineTransform.Invert(ref worldTransform, out inverseTransform);
			}
		}

		internal override bool RayCast(ref Ray ray, float maximumT, Func<BroadPhaseEntry, bool> filter, out RayHit hit) {
			hit = new RayHit();
			float[,] heights = Shape.Heights;
			int cellsX = heights.GetLength(0) - 1;
			int cellsZ = heights.GetLength(1) - 1;
			if (cellsX < 1 || cellsZ < 1) {
				return false;
			}

			// Walk the cells under the ray in local grid space. An affine map keeps the ray
			// parameter, so local t equals world t.
			Vector3 end = ray.Position + ray.Direction;
			Vector3 o, localEnd;
			AffineTransform.Transform(ref ray.Position, ref inverseTransform, out o);
			AffineTransform.Transform(ref end, ref inverseTransform, out localEnd);
			Vector3 d = localEnd - o;

			var grid = new BoundingBox(new Vector3(0, float.MinValue, 0), new Vector3(cellsX, float.MaxValue, cellsZ));
			var localRay = new Ray(o, d);
			float enter, exit;
			if (!RayTriangles.Clip(ref localRay, ref grid, maximumT, out enter, out exit)) {
				return false;
			}

			Vector3 start = o + d * enter;
			int i = Math.Max(0, Math.Min(cellsX - 1, (int)Math.Floor(start.X)));
			int j = Math.Max(0, Math.Min(cellsZ - 1, (int)Math.Floor(start.Z)));
			int stepX = Math.Sign(d.X);
			int stepZ = Math.Sign(d.Z);
			float nextX = stepX > 0 ? (i + 1 - o.X) / d.X : stepX < 0 ? (i - o.X) / d.X : float.PositiveInfinity;
			float nextZ = stepZ > 0 ? (j + 1 - o.Z) / d.Z : stepZ < 0 ? (j - o.Z) / d.Z : float.PositiveInfinity;
			float deltaX = stepX != 0 ? Math.Abs(1f / d.X) : float.PositiveInfinity;
			float deltaZ = stepZ != 0 ? Math.Abs(1f / d.Z) : float.PositiveInfinity;

			bool found = false;
			float best = maximumT;
			while (true) {
				RayHit cellHit;
				if (TestCell(ref ray, heights, i, j, best, out cellHit)) {
					hit = cellHit;
					best = cellHit.T;
					found = true;
				}
				float leave = Math.Min(nextX, nextZ);
				// Cells further along are entered after leave, so a hit before it is the nearest.
				if ((found && best <= leave) || leave > exit) {
					break;
				}
				if (nextX < nextZ) {
					i += stepX;
					nextX += deltaX;
				} else {
					j += stepZ;
					nextZ += deltaZ;
				}
				if (i < 0 || i >= cellsX || j < 0 || j >= cellsZ) {
					break;
				}
			}
			return found;
		}

		bool TestCell(ref Ray ray, float[,] heights, int i, int j, float maximumT, out RayHit hit) {
			Vector3 v00 = Vertex(heights, i, j);
			Vector3 v10 = Vertex(heights, i + 1, j);
			Vector3 v01 = Vertex(heights, i, j + 1);
			Vector3 v11 = Vertex(heights, i + 1, j + 1);
			RayHit second;
			bool first = RayTriangles.Test(ref ray, ref v00, ref v10, ref v01, maximumT, out hit);
			if (RayTriangles.Test(ref ray, ref v01, ref v10, ref v11, first ? hit.T : maximumT, out second)) {
				hit = second;
				return true;
			}
			return first;
		}

		Vector3 Vertex(float[,] heights, int i, int j) {
			Vector3 local = new Vector3(i, heights[i, j], j);
			Vector3 world;
			AffineTransform.Transform(ref local, ref worldTransform, out world);
			return world;
		}
	}
}
