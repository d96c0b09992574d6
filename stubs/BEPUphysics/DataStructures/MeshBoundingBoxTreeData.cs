// Stand-in for BEPUphysics v1, written for this repository from what its callers use.
using BEPUutilities;

namespace BEPUphysics.DataStructures {
	/// <summary>Triangle mesh: three entries of Indices per triangle, indexing Vertices (local space).</summary>
	public class MeshBoundingBoxTreeData {
		public Vector3[] Vertices { get; set; }
		public int[] Indices { get; set; }

		public MeshBoundingBoxTreeData(Vector3[] vertices, int[] indices) {
			Vertices = vertices;
			Indices = indices;
		}
	}
}
