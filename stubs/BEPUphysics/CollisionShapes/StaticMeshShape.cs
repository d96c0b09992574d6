// Stand-in for BEPUphysics v1, written for this repository from what its callers use.
using BEPUphysics.DataStructures;

namespace BEPUphysics.CollisionShapes {
	/// <summary>The triangles of a StaticMesh, in the mesh's local space.</summary>
	public class StaticMeshShape : CollisionShape {
		public MeshBoundingBoxTreeData TriangleMeshData { get; }

		internal StaticMeshShape(MeshBoundingBoxTreeData data) {
			TriangleMeshData = data;
		}
	}
}
