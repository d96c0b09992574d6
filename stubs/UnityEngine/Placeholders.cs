// Stand-in for the Unity engine API, written for this repository (the engine itself is not rebuilt).
// Blank placeholders for the engine content the repository lacks (scenes, prefabs, sprites, clips...).
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
	/// <summary>
	/// Stand-in API (not part of Unity). The repository ships no scenes, prefabs or art, so the stand-in
	/// answers for them with blank placeholders:
	/// <list type="bullet">
	/// <item>A placeholder GameObject (a blank prefab from Resources.Load, its Instantiate clones, the
	/// blank children below, or anything passed to <see cref="Mark"/>) answers Transform.Find(path) with
	/// blank children created on demand, GetChild(i) likewise, and GetComponent&lt;T&gt;() /
	/// GetComponentInChildren with a T added on demand (T must be a component
	/// type; abstract engine types map to a concrete one, e.g. Renderer to MeshRenderer).</item>
	/// <item>When a component is added to a placeholder object, or a script (a MonoBehaviour of the
	/// client) is added anywhere (see <see cref="fillScriptFieldsEverywhere"/>), its serialized fields (public, or [SerializeField]; not
	/// [HideInInspector] or [NonSerialized]) of a UnityEngine.Object type that are still null get a
	/// blank: a child GameObject named after the field for GameObject and Transform fields, a child
	/// named after the field with that component added for component fields, a blank asset for asset
	/// fields (Sprite, Material, AudioClip...), and an empty array/List for arrays and Lists of those.
	/// This runs before Awake. Fields of other types are never touched. The filled components fill
	/// their own fields in turn, down to <see cref="maxDepth"/> levels.</item>
	/// </list>
	/// </summary>
	public static class Placeholders
	{
		/// <summary>Master switch: false turns off all on-demand creation and field filling.</summary>
		public static bool enabled = true;

		/// <summary>
		/// Fill the fields of scripts that the code adds to scene objects too. When false, only
		/// components added to prefabs (assets) and components made on demand are filled: as in Unity,
		/// a script added at run time has its fields unset.
		/// </summary>
		public static bool fillScriptFieldsEverywhere = true;

		/// <summary>How many levels of filled components fill their own fields.</summary>
		public static int maxDepth = 3;

		/// <summary>Types (and their subclasses) that are never created as placeholders nor filled.</summary>
		public static readonly HashSet<Type> excludedTypes = new HashSet<Type>();

		[ThreadStatic]
		static int s_depth;

		static readonly Dictionary<Type, Type> s_concrete = new Dictionary<Type, Type>
		{
			{ typeof(Renderer), typeof(MeshRenderer) },
			{ typeof(Collider), typeof(BoxCollider) },
			{ typeof(UI.Graphic), typeof(UI.Image) },
		};

		static readonly Dictionary<Type, Type> s_concreteAssets = new Dictionary<Type, Type>
		{
			{ typeof(Texture), typeof(Texture2D) },
		};

		/// <summary>Makes go (and its descendants) a placeholder object.</summary>
		public static void Mark(GameObject go, bool includeChildren = true)
		{
			if (Object.IsNullOrDestroyed(go))
				return;
			go.m_isPlaceholder = true;
			if (!includeChildren)
				return;
			foreach (var child in go.m_transform.m_children)
				Mark(child.m_gameObject, true);
		}

		/// <summary>A blank prefab: a placeholder GameObject outside the scene (no messages until instantiated).</summary>
		public static GameObject CreatePrefab(string name)
		{
			var go = new GameObject(name, true);
			go.m_isPlaceholder = true;
			return go;
		}

		public static Object CreateBlankAsset(Type type, string name)
		{
			if (type == null || !typeof(Object).IsAssignableFrom(type))
				return null;
			if (typeof(Component).IsAssignableFrom(type) || type == typeof(GameObject) || type == typeof(Object))
				return null;
			Type concrete;
			if (s_concreteAssets.TryGetValue(type, out concrete))
				type = concrete;
			if (type.IsAbstract || type.IsInterface || type.ContainsGenericParameters || IsExcluded(type))
				return null;
			Object asset;
			try
			{
				asset = (Object)Activator.CreateInstance(type, true);
			}
			catch (Exception)
			{
				return null;
			}
			if (asset != null)
				asset.m_name = name ?? "";
			return asset;
		}

		internal static bool IsExcluded(Type type)
		{
			if (excludedTypes.Count == 0)
				return false;
			for (var t = type; t != null; t = t.BaseType)
				if (excludedTypes.Contains(t))
					return true;
			return false;
		}

		/// <summary>The component type to add for a request of type t, or null if there is none.</summary>
		internal static Type ConcreteComponentType(Type t)
		{
			if (t == null || !typeof(Component).IsAssignableFrom(t))
				return null;
			Type concrete;
			if (s_concrete.TryGetValue(t, out concrete))
				return concrete;
			if (t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour))
				return null;
			return !t.IsAbstract && !t.IsInterface && !t.ContainsGenericParameters ? t : null;
		}

		/// <summary>A blank placeholder child of parent named name.</summary>
		internal static Transform CreateChild(Transform parent, string name)
		{
			var parentGo = parent.m_gameObject;
			var go = new GameObject(name, parentGo.m_isAsset);
			go.m_isPlaceholder = true;
			go.layer = parentGo.layer;
			go.m_ddol = parentGo.m_ddol;
			go.m_sceneHandle = parentGo.m_sceneHandle;
			go.m_transform.AttachRaw(parent);
			return go.m_transform;
		}

		internal static Component AddOnDemand(GameObject go, Type type)
		{
			if (!enabled || go.m_destroyed)
				return null;
			var concrete = ConcreteComponentType(type);
			if (concrete == null || IsExcluded(concrete))
				return null;
			return Lifecycle.AddComponent(go, concrete, true);
		}

		/// <summary>Called by AddComponent before Awake.</summary>
		internal static void FillOnAdd(Component c)
		{
			if (!enabled || !(c is MonoBehaviour))
				return;
			var type = c.GetType();
			if (type.Assembly == typeof(Object).Assembly)
				return;
			var go = c.m_gameObject;
			if (!go.m_isPlaceholder && !fillScriptFieldsEverywhere)
				return;
			if (IsExcluded(type) || s_depth >= maxDepth)
				return;
			s_depth++;
			try
			{
				FillFields(c);
			}
			finally
			{
				s_depth--;
			}
		}

		static void FillFields(Component c)
		{
			var go = c.m_gameObject;
			for (var t = c.GetType(); t != null && t.Assembly != typeof(Object).Assembly; t = t.BaseType)
			{
				foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				{
					if (!IsFillable(f))
						continue;
					if (f.GetValue(c) != null)
						continue;
					object value;
					try
					{
						value = BlankFor(f.FieldType, f.Name, go);
					}
					catch (Exception e)
					{
						Debug.LogException(e);
						continue;
					}
					if (value != null && !go.m_destroyed)
						f.SetValue(c, value);
				}
			}
		}

		static bool IsFillable(FieldInfo f)
		{
			if (f.IsStatic || f.IsLiteral || f.IsInitOnly || FieldRules.IsNonSerialized(f))
				return false;
			if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), true))
				return false;
			if (f.IsDefined(typeof(HideInInspector), true))
				return false;
			var ft = f.FieldType;
			if (typeof(Object).IsAssignableFrom(ft))
				return true;
			if (ft.IsArray && ft.GetArrayRank() == 1 && typeof(Object).IsAssignableFrom(ft.GetElementType()))
				return true;
			return ft.IsGenericType && ft.GetGenericTypeDefinition() == typeof(List<>) && typeof(Object).IsAssignableFrom(ft.GetGenericArguments()[0]);
		}

		static object BlankFor(Type ft, string name, GameObject go)
		{
			if (ft.IsArray)
				return Array.CreateInstance(ft.GetElementType(), 0);
			if (ft.IsGenericType)
				return Activator.CreateInstance(ft);
			if (ft == typeof(GameObject))
				return CreateChild(go.m_transform, name).m_gameObject;
			if (typeof(Transform).IsAssignableFrom(ft))
				return CreateChild(go.m_transform, name);
			if (typeof(Component).IsAssignableFrom(ft))
			{
				var concrete = ConcreteComponentType(ft);
				if (concrete == null || IsExcluded(concrete))
					return null;
				var child = CreateChild(go.m_transform, name).m_gameObject;
				return Lifecycle.AddComponent(child, concrete, true);
			}
			return CreateBlankAsset(ft, name);
		}
	}
}
