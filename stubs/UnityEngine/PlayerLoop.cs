// Stand-in for the Unity engine API, written for this repository (the engine itself is not rebuilt).
// The player loop: the public driver for the host program (PlayerLoop), Time, and the internal
// registries, lifecycle messages, coroutine and Invoke scheduling.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
	/// <summary>
	/// Stand-in API (not part of Unity): the host program plays the engine's part through this class.
	/// Call <see cref="RunFrame"/> once per frame on the thread that owns the objects; it advances
	/// <see cref="Time"/>, runs Start, FixedUpdate, Update, coroutines, Invoke, LateUpdate, pending
	/// scene loads, WaitForEndOfFrame coroutines and deferred Destroy, then clears one-frame input.
	/// </summary>
	public static class PlayerLoop
	{
		/// <summary>Upper bound of FixedUpdate steps run by one frame.</summary>
		public static int maxFixedStepsPerFrame = 8;

		/// <summary>Runs one frame that lasted deltaTime seconds of real (unscaled) time.</summary>
		public static void RunFrame(float deltaTime)
		{
			if (Engine.s_inFrame)
				throw new InvalidOperationException("PlayerLoop.RunFrame is not reentrant.");
			if (deltaTime < 0f)
				deltaTime = 0f;
			Engine.s_mainThreadId = Thread.CurrentThread.ManagedThreadId;
			Engine.s_inFrame = true;
			Engine.s_inEndOfFrame = false;
			try
			{
				Engine.ProcessDestroys();
				SceneManager.ProcessPending();
				Time.BeginFrame(deltaTime);

				// Fixed steps.
				var steps = 0;
				Time.s_fixedAccumulator += Time.s_deltaTime;
				var fixedStep = Time.fixedDeltaTime;
				while (fixedStep > 0f && Time.s_fixedAccumulator >= fixedStep && steps < maxFixedStepsPerFrame)
				{
					Time.s_fixedAccumulator -= fixedStep;
					Time.s_fixedTime += fixedStep;
					Time.s_inFixedTimeStep = true;
					try
					{
						Engine.RunStarts();
						Engine.CallAll(MessageId.FixedUpdate);
						Scheduler.Resume(WaitKind.FixedUpdate);
					}
					finally
					{
						Time.s_inFixedTimeStep = false;
					}
					Engine.ProcessDestroys();
					steps++;
				}
				// Unity sets no count cap on fixed steps and bounds catch-up only through the
				// clamped frame time, so in a long frame this stub can run fewer FixedUpdate calls
				// than Unity and throws away the time left over. Example: a 0.3 s frame at
				// timeScale 1 with a 0.02 s step gives about 15 steps in Unity, but here 8 steps
				// run and the remaining 0.14 s is discarded.
				if (steps == maxFixedStepsPerFrame)
					Time.s_fixedAccumulator = 0f;

				// Update, then coroutines and Invoke.
				Engine.RunStarts();
				Engine.CallAll(MessageId.Update);
				Scheduler.ProcessInvokes();
				Scheduler.Resume(WaitKind.NextFrame);
				Engine.ProcessDestroys();
				Animation.TickAll();

				// LateUpdate.
				Engine.CallAll(MessageId.LateUpdate);
				Engine.ProcessDestroys();

				SceneManager.ProcessPending();

				// End of frame.
				Engine.s_inEndOfFrame = true;
				Scheduler.Resume(WaitKind.EndOfFrame);
				Engine.ProcessDestroys();
				PlayerPrefs.SaveIfDirty();
			}
			finally
			{
				Input.EndFrame();
				Engine.s_inEndOfFrame = false;
				Engine.s_inFrame = false;
			}
		}

		/// <summary>
		/// Sends OnApplicationQuit to every script, destroys every object (OnDisable, OnDestroy) and
		/// saves PlayerPrefs; what the engine does when the application closes.
		/// </summary>
		public static void Quit()
		{
			foreach (var mb in Engine.BehavioursSnapshot())
			{
				if (!mb.m_destroyed && mb.m_gameObject != null && !mb.m_gameObject.m_destroyed)
					Messages.Call(mb, MessageId.OnApplicationQuit);
			}
			Engine.DestroyAll();
			PlayerPrefs.Save();
		}

		/// <summary>
		/// Back to a fresh engine: destroys every object (with OnDisable/OnDestroy), then clears time,
		/// input, coroutines, invokes, scenes, loaded-resource caches and the quit flag.
		/// </summary>
		public static void Reset()
		{
			Engine.DestroyAll();
			Engine.Clear();
			Scheduler.Clear();
			Time.Reset();
			Input.Reset();
			SceneManager.Reset();
			Resources.ClearCache();
			Animation.ClearAll();
			Application.s_quitRequested = false;
		}
	}

	public static class Time
	{
		internal static double s_time;
		internal static double s_unscaledTime;
		internal static double s_fixedTime;
		internal static double s_realtime;
		internal static float s_deltaTime;
		internal static float s_unscaledDeltaTime;
		internal static float s_fixedAccumulator;
		internal static int s_frameCount;
		internal static bool s_inFixedTimeStep;
		static float s_timeScale = 1f;
		static float s_fixedDeltaTime = 0.02f;
		/// <summary>
		/// Unity exposes this value as the settable Time.maximumDeltaTime; this stub keeps it
		/// private, so it always stays at its default of one third of a second.
		/// </summary>
		static float s_maximumDeltaTime = 1f / 3f;

		/// <summary>Scaled time at the start of this frame (the fixed time inside FixedUpdate).</summary>
		public static float time { get { return (float)(s_inFixedTimeStep ? s_fixedTime : s_time); } }

		public static float deltaTime { get { return s_inFixedTimeStep ? s_fixedDeltaTime : s_deltaTime; } }

		public static float unscaledTime { get { return (float)s_unscaledTime; } }

		public static float unscaledDeltaTime { get { return s_unscaledDeltaTime; } }

		/// <summary>Seconds since startup: the sum of the frame times the host passed to RunFrame.</summary>
		public static float realtimeSinceStartup { get { return (float)s_realtime; } }

		public static int frameCount { get { return s_frameCount; } }

		public static int renderedFrameCount { get { return s_frameCount; } }

		public static float timeScale
		{
			get { return s_timeScale; }
			set { s_timeScale = value < 0f ? 0f : value; }
		}

		public static float fixedDeltaTime
		{
			get { return s_fixedDeltaTime; }
			set { s_fixedDeltaTime = value < 0.0001f ? 0.0001f : value; }
		}

		internal static void BeginFrame(float unscaledDelta)
		{
			s_frameCount++;
			s_unscaledDeltaTime = unscaledDelta;
			s_unscaledTime += unscaledDelta;
			// In Unity, realtimeSinceStartup reads the system clock and changes even within a
			// frame; here it grows only by the deltaTime values passed to RunFrame, so it holds
			// still for the whole frame.
			s_realtime += unscaledDelta;
			var clamped = Math.Min(unscaledDelta, s_maximumDeltaTime);
			s_deltaTime = clamped * s_timeScale;
			s_time += s_deltaTime;
		}

		internal static void Reset()
		{
			s_time = 0;
			s_unscaledTime = 0;
			s_fixedTime = 0;
			s_realtime = 0;
			s_deltaTime = 0f;
			s_unscaledDeltaTime = 0f;
			s_fixedAccumulator = 0f;
			s_frameCount = 0;
			s_inFixedTimeStep = false;
			s_timeScale = 1f;
			s_fixedDeltaTime = 0.02f;
			s_maximumDeltaTime = 1f / 3f;
		}
	}

	/// <summary>Registries of scene objects and scripts, and destruction.</summary>
	internal static class Engine
	{
		internal static readonly List<GameObject> s_objects = new List<GameObject>();
		static readonly List<GameObject> s_roots = new List<GameObject>();
		static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
		static int s_removedBehaviours;
		static readonly List<KeyValuePair<Object, double>> s_pendingDestroys = new List<KeyValuePair<Object, double>>();
		internal static bool s_inFrame;
		internal static bool s_inEndOfFrame;
		internal static int s_mainThreadId = Thread.CurrentThread.ManagedThreadId;

		internal static void RegisterGameObject(GameObject go)
		{
			s_objects.Add(go);
			s_roots.Add(go);
		}

		internal static void AddRoot(GameObject go)
		{
			if (!go.m_destroyed)
				s_roots.Add(go);
		}

		internal static void RemoveRoot(GameObject go) { s_roots.Remove(go); }

		internal static int RootIndex(GameObject go) { return s_roots.IndexOf(go); }

		internal static GameObject[] Roots() { return s_roots.ToArray(); }

		internal static GameObject[] AllGameObjects() { return s_objects.ToArray(); }

		internal static void RegisterComponent(Component c)
		{
			var mb = c as MonoBehaviour;
			if (mb == null || mb.m_registered || c.m_gameObject == null || c.m_gameObject.m_isAsset)
				return;
			mb.m_registered = true;
			s_behaviours.Add(mb);
		}

		internal static MonoBehaviour[] BehavioursSnapshot()
		{
			if (s_removedBehaviours > 64 && s_removedBehaviours > s_behaviours.Count / 4)
			{
				s_behaviours.RemoveAll(b => b.m_destroyed);
				s_removedBehaviours = 0;
			}
			return s_behaviours.ToArray();
		}

		internal static IEnumerable<Object> FindSceneObjects(Type type, bool firstOnly)
		{
			foreach (var go in AllGameObjects())
			{
				if (go.m_destroyed || !go.activeInHierarchy)
					continue;
				if (type == typeof(GameObject))
				{
					yield return go;
					if (firstOnly)
						yield break;
					continue;
				}
				foreach (var c in go.m_components.ToArray())
				{
					if (!c.m_destroyed && type.IsInstanceOfType(c))
					{
						yield return c;
						if (firstOnly)
							yield break;
					}
				}
			}
		}

		internal static void RunStarts()
		{
			foreach (var mb in BehavioursSnapshot())
			{
				if (mb.m_startCalled || mb.m_destroyed || !mb.m_enabled || !mb.m_awakeCalled)
					continue;
				var go = mb.m_gameObject;
				if (go == null || !go.IsLive)
					continue;
				mb.m_startCalled = true;
				Messages.Call(mb, MessageId.Start);
			}
		}

		internal static void CallAll(MessageId id)
		{
			foreach (var mb in BehavioursSnapshot())
			{
				if (mb.m_destroyed || !mb.m_enabled || !mb.m_startCalled)
					continue;
				if (!Messages.Has(mb, id))
					continue;
				var go = mb.m_gameObject;
				if (go == null || !go.IsLive)
					continue;
				Messages.Call(mb, id);
			}
		}

		// ---- destruction ----

		internal static void ScheduleDestroy(Object obj, float delay)
		{
			s_pendingDestroys.Add(new KeyValuePair<Object, double>(obj, Time.s_time + Math.Max(0f, delay)));
		}

		internal static void ProcessDestroys()
		{
			for (var guard = 0; guard < 100 && s_pendingDestroys.Count > 0; guard++)
			{
				var ready = new List<Object>();
				for (var i = 0; i < s_pendingDestroys.Count; i++)
				{
					if (s_pendingDestroys[i].Value <= Time.s_time)
					{
						ready.Add(s_pendingDestroys[i].Key);
						s_pendingDestroys.RemoveAt(i);
						i--;
					}
				}
				if (ready.Count == 0)
					return;
				foreach (var o in ready)
					DestroyNow(o);
			}
		}

		internal static void DestroyNow(Object obj)
		{
			if (Object.IsNullOrDestroyed(obj))
				return;
			var go = obj as GameObject;
			if (go != null)
			{
				DestroyGameObject(go);
				return;
			}
			var c = obj as Component;
			if (c != null)
			{
				DestroyComponent(c);
				return;
			}
			obj.m_destroyed = true;
		}

		static readonly HashSet<Object> s_destroying = new HashSet<Object>(ReferenceEqualityComparer.Instance);

		static void DestroyGameObject(GameObject go)
		{
			if (!s_destroying.Add(go))
				return;
			try
			{
				var nodes = new List<GameObject>();
				Collect(go, nodes);
				if (!go.m_isAsset)
				{
					// OnDisable for the scripts that are enabled, then OnDestroy for those that woke.
					foreach (var node in nodes)
					{
						foreach (var c in node.m_components.ToArray())
						{
							var b = c as Behaviour;
							if (b != null && b.m_onEnableCalled && !b.m_destroyed)
							{
								b.m_onEnableCalled = false;
								Safe(b.EngineOnDisable, b);
							}
						}
					}
					foreach (var node in nodes)
					{
						foreach (var c in node.m_components.ToArray())
						{
							if (c.m_awakeCalled && !c.m_destroyed)
								Safe(c.EngineOnDestroy, c);
						}
					}
				}

				var t = go.m_transform;
				if (t.m_parent != null)
					t.m_parent.m_children.Remove(t);
				else
					s_roots.Remove(go);

				foreach (var node in nodes)
				{
					foreach (var c in node.m_components)
					{
						c.m_destroyed = true;
						Scheduler.OnComponentDestroyed(c);
						if (c is MonoBehaviour)
							s_removedBehaviours++;
					}
					node.m_destroyed = true;
					if (!node.m_isAsset)
					{
						s_objects.Remove(node);
						s_roots.Remove(node);
					}
				}
			}
			finally
			{
				s_destroying.Remove(go);
			}
		}

		static void Collect(GameObject go, List<GameObject> nodes)
		{
			nodes.Add(go);
			foreach (var child in go.m_transform.m_children.ToArray())
				Collect(child.m_gameObject, nodes);
		}

		static void DestroyComponent(Component c)
		{
			if (c is Transform)
			{
				Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
				return;
			}
			if (!s_destroying.Add(c))
				return;
			try
			{
				var go = c.m_gameObject;
				var b = c as Behaviour;
				if (b != null && b.m_onEnableCalled)
				{
					b.m_onEnableCalled = false;
					Safe(b.EngineOnDisable, b);
				}
				if (c.m_awakeCalled && go != null && !go.m_isAsset)
					Safe(c.EngineOnDestroy, c);
				if (go != null)
					go.m_components.Remove(c);
				c.m_destroyed = true;
				Scheduler.OnComponentDestroyed(c);
				if (c is MonoBehaviour)
					s_removedBehaviours++;
			}
			finally
			{
				s_destroying.Remove(c);
			}
		}

		internal static void Safe(Action action, Object context)
		{
			try
			{
				action();
			}
			catch (Exception e)
			{
				Debug.LogException(e, context);
			}
		}

		/// <summary>Destroys every scene object, roots first in order, with messages.</summary>
		internal static void DestroyAll()
		{
			s_pendingDestroys.Clear();
			for (var guard = 0; guard < 10 && s_roots.Count > 0; guard++)
			{
				foreach (var root in Roots())
					DestroyNow(root);
			}
			foreach (var go in AllGameObjects())
				DestroyNow(go);
		}

		internal static void Clear()
		{
			s_objects.Clear();
			s_roots.Clear();
			s_behaviours.Clear();
			s_removedBehaviours = 0;
			s_pendingDestroys.Clear();
		}
	}

	/// <summary>Awake / OnEnable / OnDisable bookkeeping and AddComponent.</summary>
	internal static class Lifecycle
	{
		/// <summary>Components whose required components are being added (guards RequireComponent cycles).</summary>
		[ThreadStatic]
		static HashSet<KeyValuePair<GameObject, Type>> s_addingSet;

		static HashSet<KeyValuePair<GameObject, Type>> Adding { get { return s_addingSet ?? (s_addingSet = new HashSet<KeyValuePair<GameObject, Type>>()); } }

		internal static Component CreateComponentInstance(Type type)
		{
			try
			{
				return (Component)Activator.CreateInstance(type, true);
			}
			catch (TargetInvocationException e)
			{
				Debug.LogException(e.InnerException ?? e);
			}
			catch (Exception e)
			{
				Debug.LogException(e);
			}
			return null;
		}

		internal static Component AddComponent(GameObject go, Type type, bool fill)
		{
			if (go == null || go.m_destroyed)
				return null;
			if (type == null)
			{
				Debug.LogError("AddComponent asking for a null type");
				return null;
			}
			if (!typeof(Component).IsAssignableFrom(type))
			{
				Debug.LogError("AddComponent asking for invalid type " + type.FullName);
				return null;
			}
			if (typeof(Transform).IsAssignableFrom(type))
				return go.m_transform;
			if (type.IsAbstract || type.IsInterface || type.ContainsGenericParameters)
			{
				Debug.LogError("Cannot add component of abstract or generic type " + type.FullName);
				return null;
			}

			var key = new KeyValuePair<GameObject, Type>(go, type);
			if (!Adding.Add(key))
				return null;
			try
			{
				foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
				{
					foreach (var required in new[] { req.m_Type0, req.m_Type1 })
					{
						if (required == null || go.FindComponent(required) != null)
							continue;
						var concrete = Placeholders.ConcreteComponentType(required);
						if (concrete != null)
							AddComponent(go, concrete, fill);
					}
				}
			}
			finally
			{
				Adding.Remove(key);
			}

			var c = CreateComponentInstance(type);
			if (c == null)
				return null;
			c.m_gameObject = go;
			go.m_components.Add(c);
			Engine.RegisterComponent(c);
			if (fill)
				Placeholders.FillOnAdd(c);
			if (go.IsLive && !c.m_destroyed)
				WakeComponent(c);
			return c;
		}

		static void WakeComponent(Component c)
		{
			var go = c.m_gameObject;
			if (!c.m_awakeCalled)
			{
				c.m_awakeCalled = true;
				Engine.Safe(c.EngineAwake, c);
			}
			var b = c as Behaviour;
			if (b != null && b.m_enabled && !b.m_onEnableCalled && !b.m_destroyed && go.IsLive)
			{
				b.m_onEnableCalled = true;
				Engine.Safe(b.EngineOnEnable, b);
			}
		}

		/// <summary>go has just become active in the hierarchy: wake its components and active children.</summary>
		internal static void Activate(GameObject go)
		{
			if (!go.IsLive)
				return;
			foreach (var c in go.m_components.ToArray())
			{
				if (!go.IsLive)
					return;
				if (c.m_destroyed)
					continue;
				WakeComponent(c);
			}
			foreach (var child in go.m_transform.m_children.ToArray())
			{
				if (!go.IsLive)
					return;
				if (child.m_gameObject.m_activeSelf && child.m_parent == go.m_transform)
					Activate(child.m_gameObject);
			}
		}

		/// <summary>go has just stopped being active in the hierarchy: OnDisable, stop its coroutines.</summary>
		internal static void Deactivate(GameObject go)
		{
			foreach (var c in go.m_components.ToArray())
			{
				var b = c as Behaviour;
				if (b != null && b.m_onEnableCalled && !b.m_destroyed)
				{
					b.m_onEnableCalled = false;
					Engine.Safe(b.EngineOnDisable, b);
				}
				var mb = c as MonoBehaviour;
				if (mb != null)
					Scheduler.StopAll(mb);
			}
			foreach (var child in go.m_transform.m_children.ToArray())
			{
				if (child.m_gameObject.m_activeSelf)
					Deactivate(child.m_gameObject);
			}
		}

		internal static void EnabledChanged(Behaviour b)
		{
			var go = b.m_gameObject;
			if (go == null || b.m_destroyed || !go.IsLive || !b.m_awakeCalled)
				return;
			if (b.m_enabled && !b.m_onEnableCalled)
			{
				b.m_onEnableCalled = true;
				Engine.Safe(b.EngineOnEnable, b);
			}
			else if (!b.m_enabled && b.m_onEnableCalled)
			{
				b.m_onEnableCalled = false;
				Engine.Safe(b.EngineOnDisable, b);
			}
		}
	}

	internal enum MessageId
	{
		Awake,
		OnEnable,
		Start,
		Update,
		LateUpdate,
		FixedUpdate,
		OnDisable,
		OnDestroy,
		OnApplicationQuit,
		OnApplicationPause,
		Count,
	}

	/// <summary>Finds and calls script messages by reflection (any visibility, most derived first).</summary>
	internal static class Messages
	{
		static readonly Dictionary<Type, MethodInfo[]> s_tables = new Dictionary<Type, MethodInfo[]>();
		static readonly object s_lock = new object();
		static readonly Type[] s_noArgs = Type.EmptyTypes;
		static readonly Type[] s_boolArg = { typeof(bool) };

		static MethodInfo[] Table(Type type)
		{
			lock (s_lock)
			{
				MethodInfo[] table;
				if (s_tables.TryGetValue(type, out table))
					return table;
				table = new MethodInfo[(int)MessageId.Count];
				for (var i = 0; i < (int)MessageId.Count; i++)
				{
					var id = (MessageId)i;
					var sig = id == MessageId.OnApplicationPause ? s_boolArg : s_noArgs;
					table[i] = Find(type, id.ToString(), sig, typeof(MonoBehaviour));
				}
				s_tables[type] = table;
				return table;
			}
		}

		static MethodInfo Find(Type type, string name, Type[] sig, Type stopAt)
		{
			for (var t = type; t != null && t != stopAt && t != typeof(object); t = t.BaseType)
			{
				var m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, sig, null);
				if (m != null && !m.ContainsGenericParameters)
					return m;
			}
			return null;
		}

		internal static bool Has(MonoBehaviour mb, MessageId id) { return Table(mb.GetType())[(int)id] != null; }

		internal static void Call(MonoBehaviour mb, MessageId id, object arg = null)
		{
			var m = Table(mb.GetType())[(int)id];
			if (m == null)
				return;
			try
			{
				var result = m.Invoke(mb, m.GetParameters().Length == 0 ? null : new[] { arg });
				var routine = result as IEnumerator;
				if (routine != null && id == MessageId.Start)
					mb.StartCoroutine(routine);
			}
			catch (TargetInvocationException e)
			{
				Debug.LogException(e.InnerException ?? e, mb);
			}
		}

		/// <summary>Calls the parameterless method of that name (any visibility); false if there is none.</summary>
		internal static bool InvokeByName(MonoBehaviour mb, string name)
		{
			var m = Find(mb.GetType(), name, s_noArgs, typeof(object));
			if (m == null)
				return false;
			try
			{
				m.Invoke(mb, null);
			}
			catch (TargetInvocationException e)
			{
				Debug.LogException(e.InnerException ?? e, mb);
			}
			return true;
		}
	}

	/// <summary>Coroutines and Invoke timers.</summary>
	internal static class Scheduler
	{
		static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
		static readonly List<InvokeEntry> s_invokes = new List<InvokeEntry>();

		sealed class InvokeEntry
		{
			internal MonoBehaviour owner;
			internal string method;
			internal double time;
			internal bool cancelled;
		}

		internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
		{
			var go = owner.m_gameObject;
			if (owner.m_destroyed || go == null || !go.IsLive)
			{
				Debug.LogError("Coroutine couldn't be started because the the game object '" + owner.name + "' is inactive!");
				return null;
			}
			var c = new Coroutine();
			c.m_owner = owner;
			c.m_stack.Push(routine);
			s_coroutines.Add(c);
			Step(c);
			return c;
		}

		static bool OwnerAlive(Coroutine c)
		{
			var owner = c.m_owner;
			return owner != null && !owner.m_destroyed && owner.m_gameObject != null && owner.m_gameObject.IsLive;
		}

		static void Step(Coroutine c)
		{
			if (c.m_done || c.m_running)
				return;
			if (!OwnerAlive(c))
			{
				Finish(c);
				return;
			}
			c.m_running = true;
			try
			{
				for (var guard = 0; guard < 100000; guard++)
				{
					if (c.m_done)
						return;
					var top = c.m_stack.Peek();
					bool moved;
					try
					{
						moved = top.MoveNext();
					}
					catch (Exception e)
					{
						Debug.LogException(e, c.m_owner);
						c.m_running = false;
						Finish(c);
						return;
					}
					if (c.m_done)
						return;
					if (!moved)
					{
						c.m_stack.Pop();
						if (c.m_stack.Count == 0)
						{
							c.m_running = false;
							Finish(c);
							return;
						}
						continue;
					}
					if (!Classify(c, top.Current))
						return;
				}
			}
			finally
			{
				c.m_running = false;
			}
		}

		/// <summary>Sets what c waits for; true when it can go on at once.</summary>
		static bool Classify(Coroutine c, object y)
		{
			c.m_waitObject = null;
			c.m_wait = WaitKind.NextFrame;
			c.m_frame = Time.s_frameCount + 1;
			if (y == null)
				return false;
			var seconds = y as WaitForSeconds;
			if (seconds != null)
			{
				c.m_wait = WaitKind.ScaledTime;
				c.m_untilExact = Time.s_time + seconds.m_Seconds;
				return false;
			}
			if (y is WaitForEndOfFrame)
			{
				c.m_wait = WaitKind.EndOfFrame;
				c.m_frame = Engine.s_inFrame && !Engine.s_inEndOfFrame ? Time.s_frameCount : Time.s_frameCount + 1;
				return false;
			}
			if (y is WaitForFixedUpdate)
			{
				c.m_wait = WaitKind.FixedUpdate;
				return false;
			}
			var other = y as Coroutine;
			if (other != null)
			{
				if (other.m_done || other == c)
					return true;
				c.m_wait = WaitKind.Coroutine;
				c.m_waitObject = other;
				return false;
			}
			var op = y as AsyncOperation;
			if (op != null)
			{
				if (op.isDone)
					return true;
				c.m_wait = WaitKind.AsyncOperation;
				c.m_waitObject = op;
				return false;
			}
			var nested = y as IEnumerator;
			if (nested != null)
			{
				c.m_stack.Push(nested);
				return true;
			}
			return false;
		}

		internal static void Resume(WaitKind phase)
		{
			if (s_coroutines.Count == 0)
				return;
			foreach (var c in s_coroutines.ToArray())
			{
				if (c.m_done)
					continue;
				bool ready;
				switch (phase)
				{
					case WaitKind.FixedUpdate:
						ready = c.m_wait == WaitKind.FixedUpdate;
						break;
					case WaitKind.EndOfFrame:
						ready = c.m_wait == WaitKind.EndOfFrame && Time.s_frameCount >= c.m_frame;
						break;
					default:
						switch (c.m_wait)
						{
							case WaitKind.NextFrame:
								ready = Time.s_frameCount >= c.m_frame;
								break;
							case WaitKind.ScaledTime:
								ready = Time.s_frameCount >= c.m_frame && Time.s_time + 1e-9 >= c.m_untilExact;
								break;
							case WaitKind.Coroutine:
								ready = ((Coroutine)c.m_waitObject).m_done;
								break;
							case WaitKind.AsyncOperation:
								ready = ((AsyncOperation)c.m_waitObject).isDone;
								break;
							default:
								ready = false;
								break;
						}
						break;
				}
				if (ready)
					Step(c);
			}
			s_coroutines.RemoveAll(x => x.m_done);
		}

		static void Finish(Coroutine c)
		{
			if (c.m_done)
				return;
			c.m_done = true;
			if (!c.m_running)
				c.m_stack.Clear();
			foreach (var waiter in s_coroutines.ToArray())
			{
				if (!waiter.m_done && waiter.m_wait == WaitKind.Coroutine && waiter.m_waitObject == c)
					Step(waiter);
			}
		}

		internal static void Stop(Coroutine c) { Finish(c); }

		internal static void StopAll(MonoBehaviour owner)
		{
			if (s_coroutines.Count == 0)
				return;
			foreach (var c in s_coroutines.ToArray())
				if (ReferenceEquals(c.m_owner, owner) && !c.m_done)
					Finish(c);
		}

		internal static void OnComponentDestroyed(Component c)
		{
			var mb = c as MonoBehaviour;
			if (mb == null)
				return;
			StopAll(mb);
			CancelInvoke(mb, null);
		}

		// ---- Invoke ----

		internal static void AddInvoke(MonoBehaviour owner, string method, float delay)
		{
			if (owner.m_destroyed)
				return;
			s_invokes.Add(new InvokeEntry { owner = owner, method = method, time = Time.s_time + Math.Max(0f, delay) });
		}

		internal static void CancelInvoke(MonoBehaviour owner, string method)
		{
			foreach (var e in s_invokes)
				if (ReferenceEquals(e.owner, owner) && (method == null || e.method == method))
					e.cancelled = true;
			s_invokes.RemoveAll(e => e.cancelled);
		}

		internal static void ProcessInvokes()
		{
			if (s_invokes.Count == 0)
				return;
			foreach (var e in s_invokes.ToArray())
			{
				if (e.cancelled || e.time > Time.s_time + 1e-9)
					continue;
				e.cancelled = true;
				if (e.owner.m_destroyed)
					continue;
				if (!Messages.InvokeByName(e.owner, e.method))
					Debug.LogError("Trying to Invoke method: " + e.owner.GetType().Name + "." + e.method + " couldn't be called.");
			}
			s_invokes.RemoveAll(e => e.cancelled);
		}

		internal static void Clear()
		{
			s_coroutines.Clear();
			s_invokes.Clear();
		}
	}
}
