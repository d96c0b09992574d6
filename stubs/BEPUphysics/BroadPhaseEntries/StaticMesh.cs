// Stand-in for BEPUphysics v1, written for this repository from what its callers use.
using System;
using BEPUutilities;
using BEPUphysics.CollisionShapes;
using BEPUphysics.DataStructures;

namespace BEPUphysics.BroadPhaseEntries {
	/// <summary>Fixed triangle mesh: local vertices, three indices per triangle, placed by WorldTransform. Double-sided.</summary>
	public class StaticMesh : StaticCollidable {
		AffineTransform worldTransform;
		Vector3[] worldVertices;
		BoundingBox worldBounds;

		public StaticMesh(Vector3[] vertices, int[] indices, AffineTransform worldTransform) {
			shape = new StaticMeshShape(new MeshBoundingBoxTreeData(vertices, indices));
			WorldTransform = worldTransform;
		}

		public new StaticMeshShape Shape { get { return (StaticMeshShape)shape; } }

		public AffineTransform WorldTransform {
			get { return worldTransform; }
			set {
				worldTransform = value;
				var vertices = Shape.TriangleMeshData.Vertices;
				worldVertices = new Vector3[vertices.Length];
				worldBounds = new BoundingBox(new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), new Vector3(float.MinValue, float.MinValue, float.MinValue));
				for (int i = 0; i < vertices.Length; i++) {
					AffineTransform.Transform(ref vertices[i], ref worldTransform, out worldVertices[i]);
					worldBounds.AddPoint(ref worldVertices[i]);
				}
			}
		}

		internal override bool RayCast(ref Ray ray, float maximumT, Func<BroadPhaseEntry, bool> filter, out RayHit hit) {
			hit = new RayHit();
			float enter, exit;
			if (worldVertices.Length == 0 || !RayTriangles.Clip(ref ray, ref worldBounds, maximumT, out enter, out exit)) {
				return false;
			}
			var indices = Shape.TriangleMeshData.Indices;
			bool found = false;
			float best = maximumT;
			// Tests every triangle in index order, passing the nearest T found so far as the
			// limit, whereas BEPU gets candidate triangles from the mesh's bounding box tree.
			for (int i = 0; i + 2 < indices.Length; i += 3) {
				RayHit triangleHit;
				if (RayTriangles.Test(ref ray, ref worldVertices[indices[i]], ref worldVertices[indices[i + 1]], ref worldVertices[indices[i + 2]], best, out triangleHit)) {
					hit = triangleHit;
					best = triangleHit.T;
					found = true;
				}
			}
			return found;
		}
	}
}
