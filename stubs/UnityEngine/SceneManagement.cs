// Stand-in for the Unity engine API, written for this repository (the engine itself is not rebuilt).
// Scenes: the repository has no scene files, so a host-settable hook builds each loaded scene.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
	public enum LoadSceneMode
	{
		Single,
	}

	public struct Scene : IEquatable<Scene>
	{
		internal int m_handle;

		internal Scene(int handle) { m_handle = handle; }

		public string name { get { var d = SceneManager.Data(m_handle); return d != null ? d.name : null; } }

		public bool Equals(Scene other) { return m_handle == other.m_handle; }

		public override bool Equals(object other) { return other is Scene && Equals((Scene)other); }

		public override int GetHashCode() { return m_handle; }
	}

	/// <summary>
	/// Scene loading. A Single load destroys the root objects not marked DontDestroyOnLoad, calls the
	/// host's <see cref="sceneBuilder"/> to create the new scene's objects, then raises
	/// activeSceneChanged and sceneLoaded. A load requested during a frame runs after LateUpdate of that
	/// frame (scene loads take effect on the next frame, as in Unity); outside a frame it runs at once.
	/// </summary>
	public static class SceneManager
	{
		internal sealed class SceneData
		{
			internal int handle;
			internal string name;
		}

		const int DontDestroyOnLoadHandle = -1;

		static readonly List<SceneData> s_scenes = new List<SceneData>();
		static readonly List<KeyValuePair<SceneData, LoadSceneMode>> s_pending = new List<KeyValuePair<SceneData, LoadSceneMode>>();
		static readonly Dictionary<SceneData, AsyncOperation> s_operations = new Dictionary<SceneData, AsyncOperation>();
		static int s_nextHandle = 1;
		static SceneData s_active;
		static readonly SceneData s_ddol = new SceneData { handle = DontDestroyOnLoadHandle, name = "DontDestroyOnLoad" };

		/// <summary>Stand-in API: builds the objects of the scene being loaded (argument: scene name).</summary>
		public static Action<string> sceneBuilder;

		/// <summary>Stand-in API: name of the scene the player starts in.</summary>
		public static string initialSceneName = "Untitled";

		public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

		public static event UnityAction<Scene, Scene> activeSceneChanged;

		static SceneData Active
		{
			get
			{
				if (s_active == null)
				{
					s_active = new SceneData { handle = s_nextHandle++, name = initialSceneName };
					s_scenes.Add(s_active);
				}
				return s_active;
			}
		}

		internal static int ActiveHandle { get { return Active.handle; } }

		internal static SceneData Data(int handle)
		{
			if (handle == DontDestroyOnLoadHandle)
				return s_ddol;
			foreach (var s in s_scenes)
				if (s.handle == handle)
					return s;
			return null;
		}

		public static Scene GetActiveScene() { return new Scene(Active.handle); }

		public static void LoadScene(string sceneName) { LoadScene(sceneName, LoadSceneMode.Single); }

		public static void LoadScene(string sceneName, LoadSceneMode mode) { Request(sceneName, mode); }

		static SceneData NewScene(string name)
		{
			return new SceneData { handle = s_nextHandle++, name = name };
		}

		static void Request(string sceneName, LoadSceneMode mode)
		{
			var data = NewScene(sceneName);
			if (Engine.s_inFrame)
				s_pending.Add(new KeyValuePair<SceneData, LoadSceneMode>(data, mode));
			else
				Load(data, mode);
		}

		internal static void ProcessPending()
		{
			while (s_pending.Count > 0)
			{
				var next = s_pending[0];
				s_pending.RemoveAt(0);
				Load(next.Key, next.Value);
			}
		}

		static void Load(SceneData data, LoadSceneMode mode)
		{
			var old = Active;
			if (mode == LoadSceneMode.Single)
			{
				foreach (var root in Engine.Roots())
				{
					if (!root.m_ddol)
						Engine.DestroyNow(root);
				}
				s_scenes.Clear();
				s_active = data;
			}
			s_scenes.Add(data);

			// Objects the builder creates belong to the new scene.
			var previous = s_active;
			s_active = data;
			try
			{
				var builder = sceneBuilder;
				if (builder != null)
					builder(data.name);
			}
			catch (Exception e)
			{
				Debug.LogException(e);
			}
			finally
			{
				s_active = mode == LoadSceneMode.Single ? data : previous;
			}

			AsyncOperation op;
			if (s_operations.TryGetValue(data, out op))
			{
				s_operations.Remove(data);
				op.Complete();
			}

			var scene = new Scene(data.handle);
			if (mode == LoadSceneMode.Single)
			{
				var changed = activeSceneChanged;
				if (changed != null)
					Raise(() => changed(new Scene(old.handle), scene));
			}
			var loaded = sceneLoaded;
			if (loaded != null)
				Raise(() => loaded(scene, mode));
		}

		static void Raise(Action action)
		{
			try
			{
				action();
			}
			catch (Exception e)
			{
				Debug.LogException(e);
			}
		}

		internal static void Reset()
		{
			s_scenes.Clear();
			s_pending.Clear();
			s_operations.Clear();
			s_active = null;
		}
	}
}
