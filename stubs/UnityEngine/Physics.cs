// Stand-in for the Unity engine API, written for this repository (the engine itself is not rebuilt).
// Physics: casts test the box colliders of the active scene objects; colliders and bodies hold their
// settings, nothing moves by itself.
using System;
using System.Collections.Generic;

namespace UnityEngine
{

	public struct RaycastHit
	{
		public Vector3 point { get; set; }

		public Vector3 normal { get; set; }

		public float distance { get; set; }

		public Collider collider { get; set; }
	}

	/// <summary>
	/// Casts test the BoxColliders of the active scene objects in the layers of the mask (other shapes
	/// are not hit): a hit is where the ray enters the box, or its origin when it starts inside.
	/// </summary>
	public static class Physics
	{
		const int DefaultRaycastLayers = ~(1 << 2);

		public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

		public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance) { return Raycast(new Ray(origin, direction), out hitInfo, maxDistance, DefaultRaycastLayers); }

		public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask)
		{
			hitInfo = new RaycastHit();
			var hits = Cast(ray, maxDistance, layerMask);
			foreach (var hit in hits)
				if (hitInfo.collider == null || hit.distance < hitInfo.distance)
					hitInfo = hit;
			return hits.Count > 0;
		}

		/// <summary>The hits in no particular order, as many as results holds.</summary>
		public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance, int layerMask)
		{
			var hits = Cast(ray, maxDistance, layerMask);
			var count = Math.Min(hits.Count, results.Length);
			hits.CopyTo(0, results, 0, count);
			return count;
		}

		public static bool Linecast(Vector3 start, Vector3 end, int layerMask) { return Linecast(start, end, out _, layerMask); }

		public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask) { return Raycast(new Ray(start, end - start), out hitInfo, (end - start).magnitude, layerMask); }

		static List<RaycastHit> Cast(Ray ray, float maxDistance, int layerMask)
		{
			var hits = new List<RaycastHit>();
			foreach (var found in Engine.FindSceneObjects(typeof(BoxCollider), false))
			{
				var box = (BoxCollider)found;
				if ((layerMask & (1 << box.gameObject.layer)) == 0)
					continue;
				// the ray in the box's own space, where the box is centered on center and sized size
				var toLocal = box.transform.worldToLocalMatrix;
				var origin = toLocal.MultiplyPoint3x4(ray.origin) - box.center;
				var direction = toLocal.MultiplyPoint3x4(ray.origin + ray.direction) - toLocal.MultiplyPoint3x4(ray.origin);
				float near = 0f, far = maxDistance;
				for (var axis = 0; axis < 3 && near <= far; axis++)
				{
					float half = Axis(box.size, axis) / 2, o = Axis(origin, axis), d = Axis(direction, axis);
					if (Math.Abs(d) < 1e-9f)
					{
						if (Math.Abs(o) > half)
							far = -1f;
						continue;
					}
					float t1 = (-half - o) / d, t2 = (half - o) / d;
					near = Math.Max(near, Math.Min(t1, t2));
					far = Math.Min(far, Math.Max(t1, t2));
				}
				if (near <= far)
					hits.Add(new RaycastHit { distance = near, point = ray.origin + ray.direction * near, collider = box });
			}
			return hits;
		}

		static float Axis(Vector3 v, int axis) { return axis == 0 ? v.x : axis == 1 ? v.y : v.z; }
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
