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

		public Transform transform { get { return collider != null ? collider.transform : null; } }
	}

	/// <summary>No physics world: every cast misses and every overlap is empty.</summary>
	public static class Physics
	{

		public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

		public static bool Raycast(Vector3 origin, Vector3 direction) { return false; }

		public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance) { return false; }

		public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) { return false; }

		public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo) { return Miss(out hitInfo); }

		public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance) { return Miss(out hitInfo); }

		public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask) { return Miss(out hitInfo); }

		public static bool Raycast(Ray ray) { return false; }

		public static bool Raycast(Ray ray, float maxDistance) { return false; }

		public static bool Raycast(Ray ray, float maxDistance, int layerMask) { return false; }

		public static bool Raycast(Ray ray, out RaycastHit hitInfo) { return Miss(out hitInfo); }

		public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance) { return Miss(out hitInfo); }

		public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask) { return Miss(out hitInfo); }

		public static int RaycastNonAlloc(Ray ray, RaycastHit[] results) { return 0; }

		public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance) { return 0; }

		public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance, int layerMask) { return 0; }

		public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask) { return 0; }

		public static bool Linecast(Vector3 start, Vector3 end) { return false; }

		public static bool Linecast(Vector3 start, Vector3 end, int layerMask) { return false; }

		public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo) { return Miss(out hitInfo); }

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

		public PhysicMaterial(string name) { m_name = name ?? ""; }

		public float dynamicFriction { get; set; } = 0.6f;

		public float staticFriction { get; set; } = 0.6f;

		public float bounciness { get; set; }
	}

	public class Collider : Component
	{
		bool m_enabled = true;

		public bool enabled
		{
			get { return m_enabled; }
			set { m_enabled = value; }
		}

		public PhysicMaterial sharedMaterial { get; set; }

		public virtual Bounds bounds { get { return new Bounds(transform.position, Vector3.zero); } }
	}

	public class BoxCollider : Collider
	{
		public Vector3 center { get; set; }

		public Vector3 size { get; set; } = Vector3.one;

		public override Bounds bounds
		{
			get
			{
				var s = transform.lossyScale;
				return new Bounds(transform.TransformPoint(center), new Vector3(Math.Abs(size.x * s.x), Math.Abs(size.y * s.y), Math.Abs(size.z * s.z)));
			}
		}
	}

	public class SphereCollider : Collider
	{
		public Vector3 center { get; set; }

		public float radius { get; set; } = 0.5f;
	}

	public class CapsuleCollider : Collider
	{
		public Vector3 center { get; set; }

		public float radius { get; set; } = 0.5f;

		public float height { get; set; } = 2f;

		public int direction { get; set; } = 1;
	}

	public class MeshCollider : Collider
	{
		public Mesh sharedMesh { get; set; }

		public bool convex { get; set; }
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

		public int heightmapResolution
		{
			get { return m_heights.GetLength(0); }
			set { m_heights = new float[value, value]; }
		}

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

		public void SetHeights(int xBase, int yBase, float[,] heights)
		{
			for (var y = 0; y < heights.GetLength(0); y++)
				for (var x = 0; x < heights.GetLength(1); x++)
				{
					var sy = yBase + y;
					var sx = xBase + x;
					if (sy >= 0 && sy < m_heights.GetLength(0) && sx >= 0 && sx < m_heights.GetLength(1))
						m_heights[sy, sx] = heights[y, x];
				}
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

		public Vector3 velocity { get; set; }

		public float mass { get; set; } = 1f;

		public float drag { get; set; }

		public bool isKinematic { get; set; }

		public void MovePosition(Vector3 position) { this.position = position; }

		public void MoveRotation(Quaternion rot) { rotation = rot; }

		public void Sleep() { }
	}

	public class CharacterJoint : Component
	{
	}
}
