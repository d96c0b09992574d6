/*
 * Describes one entity to build; PhyScene reads its type, transform and box sizes, and PTerrain
 * reads its scale, transform and heights.
 */
using BEPUutilities;

namespace Common.Game.Physics {
	public class PhyBepuDesc {
		public BepuEntityType type;
		public Vector3 position;
		public Vector3 scale;
		public Quaternion orientation;
		public float width;
		public float height;
		public float length;
		public float radius;
		public float mass;
		public Vector3[] meshVertices;
		public int[] meshTriangles;
		public float[,] heights;
	}
}
