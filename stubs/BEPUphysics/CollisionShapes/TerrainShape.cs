// Stand-in for BEPUphysics v1, written for this repository from what its callers use.

namespace BEPUphysics.CollisionShapes {
	/// <summary>
	/// Height grid: sample Heights[i, j] is the local vertex (i, Heights[i, j], j); the Terrain's
	/// AffineTransform maps it to world space.
	/// </summary>
	public class TerrainShape : CollisionShape {
		public float[,] Heights { get; }

		public TerrainShape(float[,] heights) {
			Heights = heights;
		}
	}
}
