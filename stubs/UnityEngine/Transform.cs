// Stand-in for the Unity engine API, written for this repository (the engine itself is not rebuilt).
// Transform hierarchy and RectTransform. Every GameObject's transform is a RectTransform here, so UI
// casts such as (transform as RectTransform) never fail.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
	/// <summary>
	/// Keeps each object's local position, rotation and scale, and its place in a parent/child
	/// tree, and recomputes world pose and matrices by walking up the parents on every read.
	/// SetParent relinks through AttachRaw, which also updates the engine's root list. It then
	/// gives the moved subtree the new root's DontDestroyOnLoad flag and the parent's scene handle.
	/// When asked, it restores the previous world pose, then activates or deactivates the object if
	/// its liveness changed. RectTransform adds anchors, size and pivot to the same tree.
	/// </summary>
	public enum Space
	{
		World,
		Self,
	}

	public class Transform : Component, IEnumerable
	{
		internal Transform m_parent;
		internal readonly List<Transform> m_children = new List<Transform>();
		Vector3 m_localPosition;
		Quaternion m_localRotation = Quaternion.identity;
		Vector3 m_localScale = Vector3.one;

		internal Transform() { }

		// ---- local pose ----

		public Vector3 localPosition
		{
			get { return m_localPosition; }
			set { m_localPosition = value; }
		}

		public Quaternion localRotation
		{
			get { return m_localRotation; }
			set { m_localRotation = Quaternion.Normalize(value); }
		}

		public Vector3 localScale
		{
			get { return m_localScale; }
			set { m_localScale = value; }
		}

		// ---- world pose ----

		public Vector3 position
		{
			get { return m_parent == null ? m_localPosition : m_parent.localToWorldMatrix.MultiplyPoint3x4(m_localPosition); }
			set { localPosition = m_parent == null ? value : m_parent.worldToLocalMatrix.MultiplyPoint3x4(value); }
		}

		public Quaternion rotation
		{
			get { return m_parent == null ? m_localRotation : m_parent.rotation * m_localRotation; }
			set { localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value; }
		}

		public Vector3 eulerAngles
		{
			get { return rotation.eulerAngles; }
			set { rotation = Quaternion.Euler(value); }
		}

		/// <summary>World scale, ignoring skew (as Unity's lossyScale approximates too).</summary>
		public Vector3 lossyScale
		{
			get { return m_parent == null ? m_localScale : Vector3.Scale(m_parent.lossyScale, m_localScale); }
		}

		public Matrix4x4 localToWorldMatrix
		{
			get
			{
				var local = Matrix4x4.TRS(m_localPosition, m_localRotation, m_localScale);
				return m_parent == null ? local : m_parent.localToWorldMatrix * local;
			}
		}

		internal Matrix4x4 worldToLocalMatrix { get { return localToWorldMatrix.inverse; } }

		public Vector3 forward { get { return rotation * Vector3.forward; } }

		/// <summary>
		/// Internal in this stub, unlike Unity, where TransformPoint(Vector3) and
		/// worldToLocalMatrix are both public.
		/// </summary>
		internal Vector3 TransformPoint(Vector3 position) { return localToWorldMatrix.MultiplyPoint3x4(position); }

		public Vector3 TransformPoint(float x, float y, float z) { return TransformPoint(new Vector3(x, y, z)); }

		/// <summary>Rotates by Euler angles around the local axes.</summary>
		public void Rotate(float xAngle, float yAngle, float zAngle) { localRotation = m_localRotation * Quaternion.Euler(xAngle, yAngle, zAngle); }

		public void Rotate(Vector3 axis, float angle, Space relativeTo)
		{
			if (relativeTo == Space.Self)
				localRotation = m_localRotation * Quaternion.AngleAxis(angle, axis);
			else
				rotation = Quaternion.AngleAxis(angle, axis) * rotation;
		}

		// ---- hierarchy ----

		public Transform parent
		{
			get { return m_parent; }
			set { SetParent(value, true); }
		}

		public Transform root
		{
			get
			{
				var t = this;
				while (t.m_parent != null)
					t = t.m_parent;
				return t;
			}
		}

		public int childCount { get { return m_children.Count; } }

		public void SetParent(Transform p) { SetParent(p, true); }

		public void SetParent(Transform p, bool worldPositionStays)
		{
			if (m_destroyed || p == m_parent)
				return;
			if (!ReferenceEquals(p, null) && p.m_destroyed)
				p = null;
			if (p != null && (p == this || p.IsChildOf(this)))
			{
				Debug.LogError("Cannot make a transform a child of itself or of one of its children.");
				return;
			}
			var go = m_gameObject;
			var wasActive = go.IsLive;
			var worldPos = position;
			var worldRot = rotation;
			var worldScale = lossyScale;
			var oldDdol = root.m_gameObject.m_ddol;

			AttachRaw(p);

			if (p != null)
			{
				go.SetDontDestroyOnLoadRecursive(p.root.m_gameObject.m_ddol);
				SetSceneRecursive(go, p.m_gameObject.m_sceneHandle);
			}
			else
				go.SetDontDestroyOnLoadRecursive(oldDdol);

			if (worldPositionStays)
			{
				position = worldPos;
				rotation = worldRot;
				if (p != null)
				{
					var ps = p.lossyScale;
					localScale = new Vector3(Div(worldScale.x, ps.x), Div(worldScale.y, ps.y), Div(worldScale.z, ps.z));
				}
				else
					localScale = worldScale;
			}

			var nowActive = go.IsLive;
			if (!wasActive && nowActive)
				Lifecycle.Activate(go);
			else if (wasActive && !nowActive)
				Lifecycle.Deactivate(go);
		}

		static void SetSceneRecursive(GameObject go, int handle)
		{
			go.m_sceneHandle = handle;
			foreach (var c in go.m_transform.m_children)
				SetSceneRecursive(c.m_gameObject, handle);
		}

		static float Div(float a, float b) { return b == 0f ? a : a / b; }

		/// <summary>Moves this transform under p (or to the scene roots) without pose changes or messages.</summary>
		internal void AttachRaw(Transform p)
		{
			if (m_parent != null)
				m_parent.m_children.Remove(this);
			else if (!m_gameObject.m_isAsset)
				Engine.RemoveRoot(m_gameObject);
			m_parent = p;
			if (p != null)
				p.m_children.Add(this);
			else if (!m_gameObject.m_isAsset)
				Engine.AddRoot(m_gameObject);
		}

		/// <summary>Copies local pose and RectTransform layout (used by Instantiate).</summary>
		internal virtual void CopyLocalFrom(Transform src)
		{
			m_localPosition = src.m_localPosition;
			m_localRotation = src.m_localRotation;
			m_localScale = src.m_localScale;
		}

		public Transform GetChild(int index)
		{
			if (index >= 0 && index < m_children.Count)
				return m_children[index];
			// Past the last child, a placeholder object (while Placeholders.enabled) grows blank
			// children named "Child" plus their index until index exists, where Unity's GetChild
			// just throws.
			if (index >= 0 && m_gameObject.m_isPlaceholder && Placeholders.enabled)
			{
				while (m_children.Count <= index)
					Placeholders.CreateChild(this, "Child" + m_children.Count);
				return m_children[index];
			}
			throw new UnityException("Transform child out of bounds");
		}

		public int GetSiblingIndex()
		{
			if (m_parent != null)
				return m_parent.m_children.IndexOf(this);
			return Engine.RootIndex(m_gameObject);
		}

		public void SetSiblingIndex(int index)
		{
			// A root transform keeps its place in this stub, whereas Unity also reorders the
			// scene's root objects; SetAsFirstSibling and SetAsLastSibling do the same here.
			if (m_parent == null)
				return;
			var list = m_parent.m_children;
			list.Remove(this);
			if (index < 0)
				index = 0;
			if (index > list.Count)
				index = list.Count;
			list.Insert(index, this);
		}

		public void SetAsFirstSibling() { SetSiblingIndex(0); }

		public void SetAsLastSibling()
		{
			if (m_parent != null)
				SetSiblingIndex(m_parent.m_children.Count);
		}

		internal bool IsChildOf(Transform parent)
		{
			for (var t = this; t != null; t = t.m_parent)
				if (ReferenceEquals(t, parent))
					return true;
			return false;
		}

		/// <summary>
		/// Finds a child by name, or a descendant by path "a/b/c" (names match exactly; inactive
		/// children count). On a placeholder object, missing names are created as blank children.
		/// </summary>
		public Transform Find(string n)
		{
			if (n == null)
				throw new ArgumentNullException("n");
			return Walk(n, m_gameObject.m_isPlaceholder && Placeholders.enabled);
		}

		internal Transform FindExisting(string path) { return Walk(path, false); }

		Transform Walk(string path, bool create)
		{
			var current = this;
			foreach (var segment in path.Split('/'))
			{
				if (segment.Length == 0)
					continue;
				Transform next = null;
				for (var i = 0; i < current.m_children.Count; i++)
				{
					if (current.m_children[i].m_gameObject.m_name == segment)
					{
						next = current.m_children[i];
						break;
					}
				}
				if (next == null)
				{
					if (!create)
						return null;
					next = Placeholders.CreateChild(current, segment);
				}
				current = next;
			}
			return current;
		}

		/// <summary>The children, in order; iterates a snapshot, so the loop body may reparent or destroy them.</summary>
		public IEnumerator GetEnumerator() { return m_children.ToArray().GetEnumerator(); }
	}

	/// <summary>
	/// Layout rectangle of a UI element. anchoredPosition is kept equal to localPosition.xy (exact when
	/// the anchors meet at the parent's pivot; an approximation otherwise).
	/// </summary>
	public sealed class RectTransform : Transform
	{
		Vector2 m_anchorMin = new Vector2(0.5f, 0.5f);
		Vector2 m_anchorMax = new Vector2(0.5f, 0.5f);
		Vector2 m_sizeDelta = new Vector2(100f, 100f);
		Vector2 m_pivot = new Vector2(0.5f, 0.5f);

		public Vector2 anchorMin { get { return m_anchorMin; } set { m_anchorMin = value; } }

		public Vector2 anchorMax { get { return m_anchorMax; } set { m_anchorMax = value; } }

		public Vector2 sizeDelta { get { return m_sizeDelta; } set { m_sizeDelta = value; } }

		public Vector2 pivot { get { return m_pivot; } set { m_pivot = value; } }

		public Vector2 anchoredPosition
		{
			get
			{
				var p = localPosition;
				return new Vector2(p.x, p.y);
			}
			set
			{
				var p = localPosition;
				localPosition = new Vector3(value.x, value.y, p.z);
			}
		}

		public Vector2 offsetMin
		{
			get { return anchoredPosition - Vector2.Scale(m_sizeDelta, m_pivot); }
			set
			{
				var offset = value - (anchoredPosition - Vector2.Scale(m_sizeDelta, m_pivot));
				m_sizeDelta -= offset;
				anchoredPosition += Vector2.Scale(offset, Vector2.one - m_pivot);
			}
		}

		public Vector2 offsetMax
		{
			get { return anchoredPosition + Vector2.Scale(m_sizeDelta, Vector2.one - m_pivot); }
			set
			{
				var offset = value - (anchoredPosition + Vector2.Scale(m_sizeDelta, Vector2.one - m_pivot));
				m_sizeDelta += offset;
				anchoredPosition += Vector2.Scale(offset, m_pivot);
			}
		}

		/// <summary>Size from sizeDelta plus the anchored share of the parent's rect (the screen for a root canvas).</summary>
		public Rect rect
		{
			get
			{
				var size = m_sizeDelta + Vector2.Scale(ParentSize(), m_anchorMax - m_anchorMin);
				return new Rect(-m_pivot.x * size.x, -m_pivot.y * size.y, size.x, size.y);
			}
		}

		Vector2 ParentSize()
		{
			var p = m_parent as RectTransform;
			if (p != null)
				return p.rect.size;
			if (m_gameObject != null && m_gameObject.FindComponent(typeof(Canvas)) != null)
				return new Vector2(Screen.width, Screen.height);
			return Vector2.zero;
		}

		internal override void CopyLocalFrom(Transform src)
		{
			base.CopyLocalFrom(src);
			var r = src as RectTransform;
			if (r == null)
				return;
			m_anchorMin = r.m_anchorMin;
			m_anchorMax = r.m_anchorMax;
			m_sizeDelta = r.m_sizeDelta;
			m_pivot = r.m_pivot;
		}
	}

	public class UnityException : Exception
	{
		public UnityException(string message) : base(message) { }
	}
}
