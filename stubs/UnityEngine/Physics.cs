// Stand-in for the Unity engine API, written for this repository (the engine itself is not rebuilt).
// Physics: there is no physics world, so casts hit nothing; colliders and bodies hold their settings.
using System;

namespace UnityEngine
{

	public struct RaycastHit
	{
		public Vector3 point { get; set; }

		public Vector3 normal { get; set; }

		public float distance { get; set; }

		public Collider collider { get; set; }
	}

	/// <summary>No physics world: every cast misses and every overlap is empty.</summary>
	public static class Physics
	{

		public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

		public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance) { return Miss(out hitInfo); }

		public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask) { return Miss(out hitInfo); }

		public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance, int layerMask) { return 0; }

		public static bool Linecast(Vector3 start, Vector3 end, int layerMask) { return false; }

		public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask) { return Miss(out hitInfo); }

		static bool Miss(out RaycastHit hitInfo)
		{
			hitInfo = new RaycastHit();
			return false;
		}
	}

	public class PhysicMaterial : Object
	{
		public PhysicMaterial() { }
	}

	public class Collider : Component
	{
		public PhysicMaterial sharedMaterial { get; set; }
	}

	public class BoxCollider : Collider
	{
		public Vector3 center { get; set; }

		public Vector3 size { get; set; } = Vector3.one;
	}

	public class SphereCollider : Collider
	{
		public float radius { get; set; } = 0.5f;
	}

	public class CapsuleCollider : Collider
	{
		public float radius { get; set; } = 0.5f;

		public float height { get; set; } = 2f;
	}

	public class MeshCollider : Collider
	{
		public Mesh sharedMesh { get; set; }
	}

	public class TerrainCollider : Collider
	{
		public TerrainData terrainData { get; set; }
	}

	/// <summary>A flat terrain: heights are 0 unless set.</summary>
	public sealed class TerrainData : Object
	{
		float[,] m_heights = new float[33, 33];

		public TerrainData() { }

		public int heightmapWidth { get { return m_heights.GetLength(1); } }

		public int heightmapHeight { get { return m_heights.GetLength(0); } }

		public Vector3 size { get; set; } = new Vector3(1000f, 600f, 1000f);

		/// <summary>Heights as [y, x], normalized to [0, 1].</summary>
		public float[,] GetHeights(int xBase, int yBase, int width, int height)
		{
			var result = new float[height, width];
			for (var y = 0; y < height; y++)
				for (var x = 0; x < width; x++)
				{
					var sy = yBase + y;
					var sx = xBase + x;
					if (sy >= 0 && sy < m_heights.GetLength(0) && sx >= 0 && sx < m_heights.GetLength(1))
						result[y, x] = m_heights[sy, sx];
				}
			return result;
		}
	}

	/// <summary>A body that holds its state; it does not move by itself.</summary>
	public class Rigidbody : Component
	{
		public Vector3 position
		{
			get { return transform.position; }
			set { transform.position = value; }
		}

		public Quaternion rotation
		{
			get { return transform.rotation; }
			set { transform.rotation = value; }
		}

		public bool isKinematic { get; set; }

		public void MovePosition(Vector3 position) { this.position = position; }

		public void MoveRotation(Quaternion rot) { rotation = rot; }
	}

	public class CharacterJoint : Component
	{
	}
}
