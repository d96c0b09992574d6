// Stand-in for the Unity engine API, written for this repository (the engine itself is not rebuilt).
// Object, GameObject, Component, Behaviour: the object model, component lookup, Instantiate and Destroy.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
	[Flags]
	public enum HideFlags
	{
		None = 0,
		HideInHierarchy = 1,
		HideAndDontSave = 61,
	}

	/// <summary>
	/// Base of every engine object. A destroyed object compares equal to null and converts to false,
	/// as in Unity.
	/// </summary>
	public class Object
	{
		static int s_nextInstanceId;

		internal int m_instanceId;
		internal string m_name = "";
		internal bool m_destroyed;

		public Object()
		{
			m_instanceId = Interlocked.Increment(ref s_nextInstanceId);
		}

		public string name
		{
			get { return GetNameInternal(); }
			set { SetNameInternal(value); }
		}

		internal virtual string GetNameInternal() { return m_name; }

		internal virtual void SetNameInternal(string value) { m_name = value ?? ""; }

		public HideFlags hideFlags { get; set; }

		public override int GetHashCode() { return m_instanceId; }

		public override bool Equals(object other)
		{
			var otherObject = other as Object;
			if (other != null && ReferenceEquals(otherObject, null))
				return false;
			return CompareBaseObjects(this, otherObject);
		}

		public override string ToString() { return name + " (" + GetType().FullName + ")"; }

		internal static bool IsNullOrDestroyed(Object o) { return ReferenceEquals(o, null) || o.m_destroyed; }

		static bool CompareBaseObjects(Object a, Object b)
		{
			var aNull = IsNullOrDestroyed(a);
			var bNull = IsNullOrDestroyed(b);
			if (aNull && bNull)
				return true;
			if (aNull || bNull)
				return false;
			return ReferenceEquals(a, b);
		}

		public static implicit operator bool(Object exists) { return !IsNullOrDestroyed(exists); }

		public static bool operator ==(Object x, Object y) { return CompareBaseObjects(x, y); }

		public static bool operator !=(Object x, Object y) { return !CompareBaseObjects(x, y); }

		/// <summary>Copy used by Instantiate for assets (not GameObjects or components).</summary>
		internal virtual Object CloneAsset()
		{
			var copy = (Object)MemberwiseClone();
			copy.m_instanceId = Interlocked.Increment(ref s_nextInstanceId);
			copy.m_destroyed = false;
			return copy;
		}

		// ---- Destroy ----

		public static void Destroy(Object obj) { Destroy(obj, 0f); }

		public static void Destroy(Object obj, float t)
		{
			if (IsNullOrDestroyed(obj))
				return;
			Engine.ScheduleDestroy(obj, t);
		}

		public static void DestroyImmediate(Object obj)
		{
			if (IsNullOrDestroyed(obj))
				return;
			Engine.DestroyNow(obj);
		}

		public static void DontDestroyOnLoad(Object target)
		{
			if (IsNullOrDestroyed(target))
				return;
			GameObject go = target as GameObject;
			if (go == null && target is Component)
				go = ((Component)target).gameObject;
			if (go == null)
				return;
			// A child, or a component on a child, marks its whole root hierarchy as kept across
			// loads in this stub; Unity accepts only root GameObjects (or components on them) and
			// logs a warning for a child instead of keeping anything.
			var root = go.transform.root.gameObject;
			root.SetDontDestroyOnLoadRecursive(true);
		}

		// ---- Instantiate ----

		public static Object Instantiate(Object original)
		{
			return Cloner.Instantiate(original, null, false, false, Vector3.zero, Quaternion.identity);
		}

		public static Object Instantiate(Object original, Vector3 position, Quaternion rotation)
		{
			return Cloner.Instantiate(original, null, true, true, position, rotation);
		}

		public static T Instantiate<T>(T original) where T : Object
		{
			return (T)Cloner.Instantiate(original, null, false, false, Vector3.zero, Quaternion.identity);
		}

		public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
		{
			return (T)Cloner.Instantiate(original, parent, worldPositionStays, false, Vector3.zero, Quaternion.identity);
		}

		public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
		{
			return (T)Cloner.Instantiate(original, null, true, true, position, rotation);
		}

		// ---- Find ----

		/// <summary>The first GameObject or component of type T on an active scene object.</summary>
		public static T FindObjectOfType<T>() where T : Object
		{
			foreach (var o in Engine.FindSceneObjects(typeof(T), true))
				return (T)o;
			return null;
		}

		/// <summary>Every GameObject or component of type T on active scene objects.</summary>
		public static T[] FindObjectsOfType<T>() where T : Object
		{
			var list = new List<T>();
			foreach (var o in Engine.FindSceneObjects(typeof(T), false))
				list.Add((T)o);
			return list.ToArray();
		}
	}

	/// <summary>Base of everything attached to a GameObject.</summary>
	public class Component : Object
	{
		internal GameObject m_gameObject;
		internal bool m_awakeCalled;

		public GameObject gameObject { get { return m_gameObject; } }

		public Transform transform { get { return m_gameObject != null ? m_gameObject.transform : null; } }

		public string tag
		{
			get { return m_gameObject != null ? m_gameObject.tag : "Untagged"; }
			set
			{
				if (m_gameObject != null)
					m_gameObject.tag = value;
			}
		}

		internal override string GetNameInternal() { return m_gameObject != null ? m_gameObject.name : m_name; }

		internal override void SetNameInternal(string value)
		{
			if (m_gameObject != null)
				m_gameObject.name = value;
			else
				m_name = value ?? "";
		}

		public T GetComponent<T>() { return m_gameObject != null ? m_gameObject.GetComponent<T>() : default(T); }

		public T[] GetComponents<T>() { return m_gameObject != null ? m_gameObject.GetComponents<T>() : new T[0]; }

		public T GetComponentInChildren<T>() { return m_gameObject != null ? m_gameObject.GetComponentInChildren<T>() : default(T); }

		public void GetComponentsInParent<T>(bool includeInactive, List<T> results)
		{
			results.Clear();
			if (m_gameObject != null)
				m_gameObject.GetComponentsInParent(includeInactive, results);
		}

		// ---- engine hooks (called by the player loop) ----

		/// <summary>Runs once, when the component first sits on an active object.</summary>
		internal virtual void EngineAwake() { }

		/// <summary>Runs when a component that had its Awake is destroyed.</summary>
		internal virtual void EngineOnDestroy() { }
	}

	/// <summary>A component that can be enabled and disabled.</summary>
	public class Behaviour : Component
	{
		internal bool m_enabled = true;
		internal bool m_onEnableCalled;

		public bool enabled
		{
			get { return m_enabled; }
			set
			{
				if (m_enabled == value)
					return;
				m_enabled = value;
				Lifecycle.EnabledChanged(this);
			}
		}

		public bool isActiveAndEnabled { get { return m_enabled && m_gameObject != null && !m_destroyed && m_gameObject.activeInHierarchy; } }

		internal virtual void EngineOnEnable() { }

		internal virtual void EngineOnDisable() { }
	}

	/// <summary>A scene object: a Transform plus components.</summary>
	public sealed class GameObject : Object
	{
		internal readonly List<Component> m_components = new List<Component>();
		internal Transform m_transform;
		internal bool m_activeSelf = true;
		internal bool m_isAsset;
		internal bool m_isPlaceholder;
		internal bool m_ddol;
		internal int m_sceneHandle;
		string m_tag = "Untagged";

		public GameObject() : this("GameObject", false) { }

		public GameObject(string name) : this(name, false) { }

		public GameObject(string name, params Type[] components) : this(name, false)
		{
			if (components == null)
				return;
			foreach (var t in components)
				AddComponent(t);
		}

		/// <summary>asset: a prefab-like object that lives outside the scene and gets no messages.</summary>
		internal GameObject(string name, bool asset)
		{
			m_name = name ?? "";
			m_isAsset = asset;
			// Every new GameObject gets a RectTransform in this stub, whereas Unity gives a new
			// GameObject a plain Transform and uses a RectTransform only for UI objects; code that
			// checks `transform is RectTransform` therefore sees true here for every object.
			var t = new RectTransform();
			t.m_gameObject = this;
			m_transform = t;
			m_components.Add(t);
			if (!asset)
			{
				m_sceneHandle = SceneManager.ActiveHandle;
				Engine.RegisterGameObject(this);
			}
		}

		public Transform transform { get { return m_transform; } }

		public GameObject gameObject { get { return this; } }

		public int layer { get; set; }

		public string tag
		{
			get { return m_tag; }
			set { m_tag = value ?? "Untagged"; }
		}

		public bool activeSelf { get { return m_activeSelf; } }

		public bool activeInHierarchy
		{
			get
			{
				for (var t = m_transform; t != null; t = t.m_parent)
				{
					if (!t.m_gameObject.m_activeSelf)
						return false;
				}
				return true;
			}
		}

		/// <summary>True while the object is in the scene, not destroyed, and active in the hierarchy.</summary>
		internal bool IsLive { get { return !m_isAsset && !m_destroyed && activeInHierarchy; } }

		public void SetActive(bool value)
		{
			if (m_destroyed || m_activeSelf == value)
				return;
			var was = !m_isAsset && activeInHierarchy;
			m_activeSelf = value;
			if (m_isAsset)
				return;
			var now = activeInHierarchy;
			if (!was && now)
				Lifecycle.Activate(this);
			else if (was && !now)
				Lifecycle.Deactivate(this);
		}

		internal void SetDontDestroyOnLoadRecursive(bool value)
		{
			m_ddol = value;
			for (var i = 0; i < m_transform.m_children.Count; i++)
				m_transform.m_children[i].m_gameObject.SetDontDestroyOnLoadRecursive(value);
		}

		// ---- AddComponent ----

		public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

		public Component AddComponent(Type componentType) { return Lifecycle.AddComponent(this, componentType, m_isAsset || Placeholders.fillScriptFieldsEverywhere); }

		// ---- GetComponent ----

		internal Component FindComponent(Type type)
		{
			for (var i = 0; i < m_components.Count; i++)
			{
				var c = m_components[i];
				if (!c.m_destroyed && type.IsInstanceOfType(c))
					return c;
			}
			return null;
		}

		/// <summary>The first component of type T; on a placeholder object a missing component type is added on demand.</summary>
		public T GetComponent<T>()
		{
			var c = GetComponent(typeof(T));
			return c == null ? default(T) : (T)(object)c;
		}

		public Component GetComponent(Type type)
		{
			if (type == null)
				return null;
			var c = FindComponent(type);
			// On a placeholder object a missing component type is created and returned here, so
			// the lookup does not come back null; Unity's GetComponent returns null when the
			// object lacks the component.
			if (c == null && m_isPlaceholder && !m_destroyed)
				c = Placeholders.AddOnDemand(this, type);
			return c;
		}

		public T[] GetComponents<T>()
		{
			var list = new List<T>();
			for (var i = 0; i < m_components.Count; i++)
			{
				var c = m_components[i];
				if (!c.m_destroyed && c is T)
					list.Add((T)(object)c);
			}
			return list.ToArray();
		}

		/// <summary>Depth-first over this object and its active children; on a placeholder object a missing T is added on demand.</summary>
		public T GetComponentInChildren<T>()
		{
			// The object's own components are found even when it is inactive, because the search
			// checks activeSelf only on children; Unity's GetComponentInChildren without
			// includeInactive returns a component only from an active GameObject, so on an
			// inactive object it gives null.
			var c = FindInChildren(this, typeof(T), false);
			// As in GetComponent, a placeholder object gets a missing T added on demand rather
			// than yielding null as in Unity.
			if (c == null && m_isPlaceholder && !m_destroyed)
				c = Placeholders.AddOnDemand(this, typeof(T));
			return c == null ? default(T) : (T)(object)c;
		}

		static Component FindInChildren(GameObject go, Type type, bool includeInactive)
		{
			var c = go.FindComponent(type);
			if (c != null)
				return c;
			var children = go.m_transform.m_children;
			for (var i = 0; i < children.Count; i++)
			{
				var child = children[i].m_gameObject;
				if (!includeInactive && !child.m_activeSelf)
					continue;
				c = FindInChildren(child, type, includeInactive);
				if (c != null)
					return c;
			}
			return null;
		}

		public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }

		internal T[] GetComponentsInChildren<T>(bool includeInactive)
		{
			var list = new List<T>();
			CollectInChildren(this, typeof(T), includeInactive, c => list.Add((T)(object)c));
			return list.ToArray();
		}

		static void CollectInChildren(GameObject go, Type type, bool includeInactive, Action<Component> add)
		{
			for (var i = 0; i < go.m_components.Count; i++)
			{
				var c = go.m_components[i];
				if (!c.m_destroyed && type.IsInstanceOfType(c))
					add(c);
			}
			var children = go.m_transform.m_children;
			for (var i = 0; i < children.Count; i++)
			{
				var child = children[i].m_gameObject;
				if (!includeInactive && !child.m_activeSelf)
					continue;
				CollectInChildren(child, type, includeInactive, add);
			}
		}

		public void GetComponentsInParent<T>(bool includeInactive, List<T> results)
		{
			results.Clear();
			for (var t = m_transform; t != null; t = t.m_parent)
			{
				var go = t.m_gameObject;
				if (!includeInactive && !go.activeInHierarchy)
					continue;
				for (var i = 0; i < go.m_components.Count; i++)
				{
					var c = go.m_components[i];
					if (!c.m_destroyed && c is T)
						results.Add((T)(object)c);
				}
			}
		}

		// ---- static find ----

		/// <summary>Finds an active object by name, or by path ("a/b/c", "/root/child") from the scene roots.</summary>
		public static GameObject Find(string name)
		{
			if (string.IsNullOrEmpty(name))
				return null;
			if (name.IndexOf('/') >= 0)
			{
				var path = name.TrimStart('/');
				var slash = path.IndexOf('/');
				var rootName = slash < 0 ? path : path.Substring(0, slash);
				foreach (var root in Engine.Roots())
				{
					if (root.name != rootName || !root.m_activeSelf)
						continue;
					if (slash < 0)
						return root;
					var t = root.transform.FindExisting(path.Substring(slash + 1));
					if (t != null && t.gameObject.activeInHierarchy)
						return t.gameObject;
				}
				return null;
			}
			foreach (var go in Engine.AllGameObjects())
			{
				if (go.m_name == name && go.activeInHierarchy)
					return go;
			}
			return null;
		}
	}

	/// <summary>Deep-copies GameObject hierarchies for Instantiate.</summary>
	internal static class Cloner
	{
		internal static Object Instantiate(Object original, Transform parent, bool worldSpace, bool setPose, Vector3 position, Quaternion rotation)
		{
			if (Object.IsNullOrDestroyed(original))
				throw new ArgumentException("The Object you want to instantiate is null.");

			GameObject sourceGo = original as GameObject;
			var sourceComponent = original as Component;
			if (sourceGo == null && sourceComponent != null)
				sourceGo = sourceComponent.gameObject;

			if (sourceGo == null)
			{
				var asset = original.CloneAsset();
				asset.m_name = original.name + "(Clone)";
				return asset;
			}

			var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
			var root = CloneHierarchy(sourceGo, map);
			root.m_name = sourceGo.m_name + "(Clone)";
			foreach (var pair in map)
			{
				var src = pair.Key as Component;
				if (src != null)
					CopyComponent(src, (Component)pair.Value, map);
			}

			var rt = root.m_transform;
			if (parent != null)
			{
				rt.AttachRaw(parent);
				root.SetDontDestroyOnLoadRecursive(parent.root.gameObject.m_ddol);
				root.m_sceneHandle = parent.gameObject.m_sceneHandle;
			}
			if (setPose)
			{
				rt.position = position;
				rt.rotation = rotation;
			}
			else if (worldSpace && parent != null)
			{
				rt.position = sourceGo.m_transform.position;
				rt.rotation = sourceGo.m_transform.rotation;
			}

			if (root.IsLive)
				Lifecycle.Activate(root);

			if (sourceComponent != null)
			{
				Object mapped;
				return map.TryGetValue(sourceComponent, out mapped) ? mapped : null;
			}
			return root;
		}

		static GameObject CloneHierarchy(GameObject src, Dictionary<Object, Object> map)
		{
			var go = new GameObject(src.m_name, false);
			go.m_activeSelf = src.m_activeSelf;
			go.layer = src.layer;
			go.tag = src.tag;
			go.hideFlags = src.hideFlags;
			go.m_isPlaceholder = src.m_isPlaceholder;
			map[src] = go;
			map[src.m_transform] = go.m_transform;
			go.m_transform.CopyLocalFrom(src.m_transform);

			foreach (var c in src.m_components)
			{
				if (c.m_destroyed || c is Transform)
					continue;
				var copy = Lifecycle.CreateComponentInstance(c.GetType());
				if (copy == null)
					continue;
				copy.m_gameObject = go;
				go.m_components.Add(copy);
				var b = c as Behaviour;
				if (b != null)
					((Behaviour)copy).m_enabled = b.m_enabled;
				map[c] = copy;
				Engine.RegisterComponent(copy);
			}

			foreach (var childTransform in src.m_transform.m_children)
			{
				var child = CloneHierarchy(childTransform.m_gameObject, map);
				child.m_transform.AttachRaw(go.m_transform);
			}
			return go;
		}

		static void CopyComponent(Component src, Component dst, Dictionary<Object, Object> map)
		{
			if (src is Transform)
				return;
			for (var t = src.GetType(); t != null && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(MonoBehaviour); t = t.BaseType)
			{
				var engineType = t.Assembly == typeof(Object).Assembly;
				foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				{
					if (engineType ? FieldRules.IsNonSerialized(f) : !FieldRules.IsSerialized(f))
						continue;
					var value = f.GetValue(src);
					f.SetValue(dst, CopyValue(value, map, engineType, 0));
				}
			}
			var asEngine = dst as IEngineCloneCallback;
			if (asEngine != null)
				asEngine.AfterClone();
		}

		internal static object CopyValue(object value, Dictionary<Object, Object> map, bool engine, int depth)
		{
			if (value == null)
				return null;
			var o = value as Object;
			if (!ReferenceEquals(o, null))
			{
				Object mapped;
				return map != null && map.TryGetValue(o, out mapped) ? mapped : o;
			}
			var type = value.GetType();
			if (type.IsPrimitive || type.IsEnum || value is string || type.IsValueType)
				return value;
			var ev = value as Events.UnityEventBase;
			if (ev != null)
				return ev.CloneEmpty();
			if (depth > 8)
				return value;
			var array = value as Array;
			if (array != null)
			{
				if (array.Rank != 1)
					return array.Clone();
				var copy = Array.CreateInstance(type.GetElementType(), array.Length);
				for (var i = 0; i < array.Length; i++)
					copy.SetValue(CopyValue(array.GetValue(i), map, engine, depth + 1), i);
				return copy;
			}
			if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
			{
				var source = (System.Collections.IList)value;
				var copy = (System.Collections.IList)Activator.CreateInstance(type);
				foreach (var item in source)
					copy.Add(CopyValue(item, map, engine, depth + 1));
				return copy;
			}
			if (value is Delegate)
				return value;
			if (engine)
			{
				var dict = value as System.Collections.IDictionary;
				if (dict != null && type.GetConstructor(Type.EmptyTypes) != null)
				{
					var copy = (System.Collections.IDictionary)Activator.CreateInstance(type);
					foreach (System.Collections.DictionaryEntry e in dict)
						copy[e.Key] = e.Value;
					return copy;
				}
			}
			if (type.IsDefined(typeof(SerializableAttribute), false) && !type.IsAbstract)
			{
				var copy = s_memberwiseClone.Invoke(value, null);
				for (var t = type; t != null && t != typeof(object); t = t.BaseType)
				{
					foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
					{
						if (engine ? FieldRules.IsNonSerialized(f) : !FieldRules.IsSerialized(f))
							continue;
						f.SetValue(copy, CopyValue(f.GetValue(value), map, engine, depth + 1));
					}
				}
				return copy;
			}
			return value;
		}

		static readonly MethodInfo s_memberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
	}

	/// <summary>Engine components that fix up internal state after Instantiate copied their fields.</summary>
	internal interface IEngineCloneCallback
	{
		void AfterClone();
	}

	/// <summary>Which fields Unity would serialize (and so copy on Instantiate or fill from a prefab).</summary>
	internal static class FieldRules
	{
		internal static bool IsNonSerialized(FieldInfo f) { return f.IsDefined(typeof(NonSerializedAttribute), false); }

		internal static bool IsSerialized(FieldInfo f)
		{
			if (f.IsStatic || f.IsLiteral || f.IsInitOnly || FieldRules.IsNonSerialized(f))
				return false;
			if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), true))
				return false;
			return IsSerializableType(f.FieldType, 0);
		}

		static bool IsSerializableType(Type t, int depth)
		{
			if (depth > 2)
				return false;
			if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal))
				return true;
			if (typeof(Object).IsAssignableFrom(t))
				return true;
			if (typeof(Events.UnityEventBase).IsAssignableFrom(t))
				return true;
			if (t.IsArray)
				return t.GetArrayRank() == 1 && IsSerializableType(t.GetElementType(), depth + 1);
			if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
				return IsSerializableType(t.GetGenericArguments()[0], depth + 1);
			if (typeof(Delegate).IsAssignableFrom(t) || t.IsInterface || t.IsPointer)
				return false;
			if (t.IsValueType)
				return t.Assembly == typeof(Object).Assembly || t.IsDefined(typeof(SerializableAttribute), false);
			if (t.IsGenericType)
				return false;
			return t.IsDefined(typeof(SerializableAttribute), false) && !t.IsAbstract;
		}
	}
}
