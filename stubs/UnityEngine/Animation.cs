// Stand-in for the Unity engine API, written for this repository (the engine itself is not rebuilt).
// Animation (legacy) and Animator. Nothing is animated: the legacy Animation plays its clips on the
// clock (queueing; AnimationEvents fire when their time passes; a state ends at its clip's length);
// the Animator keeps its parameters and the states passed to Play/CrossFade (there is no controller
// state machine).
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
	public enum PlayMode
	{
		StopSameLayer = 0,
		StopAll = 4,
	}

	public enum QueueMode
	{
		CompleteOthers = 0,
		PlayNow = 2,
	}

	public enum AvatarIKGoal
	{
		LeftFoot,
		LeftHand = 2,
		RightHand = 3,
	}

	public enum AnimatorCullingMode
	{
		AlwaysAnimate,
		CullUpdateTransforms,
	}

	/// <summary>A call of the method functionName on the object's scripts when a clip reaches time.</summary>
	public sealed class AnimationEvent
	{
		public AnimationEvent() { }

		public string functionName { get; set; } = "";

		public float time { get; set; }
	}

	public sealed class AnimationClip : Object
	{
		internal readonly List<AnimationEvent> m_events = new List<AnimationEvent>();

		public AnimationClip() { }

		/// <summary>Seconds; 0 for a blank clip. Stand-in: settable.</summary>
		public float length { get; set; }

		public void AddEvent(AnimationEvent evt)
		{
			if (evt != null)
				m_events.Add(evt);
		}
	}

	public sealed class AnimationState
	{
		internal float m_time;

		internal AnimationState(string name, AnimationClip clip)
		{
			this.name = name;
			this.clip = clip;
		}

		public string name { get; private set; }

		public AnimationClip clip { get; private set; }

		public float length { get { return clip != null ? clip.length : 0f; } }

		public float time
		{
			get { return m_time; }
			set { m_time = value; }
		}
	}

	/// <summary>
	/// Legacy animation. A playing state advances with Time.deltaTime each frame (after Update); the
	/// clip's AnimationEvents fire as their time passes (the method of that name, with no parameter or
	/// an AnimationEvent parameter, on the object's scripts); at the clip's length the state ends and
	/// the next queued one starts. On a placeholder object an unknown clip name gets a blank clip
	/// (length 0) on demand.
	/// </summary>
	public sealed class Animation : Behaviour, IEngineCloneCallback
	{
		static readonly List<Animation> s_playing = new List<Animation>();

		readonly List<AnimationState> m_states = new List<AnimationState>();
		[NonSerialized]
		readonly List<AnimationState> m_queue = new List<AnimationState>();
		[NonSerialized]
		AnimationState m_current;
		[NonSerialized]
		float m_firedUpTo = -1f;

		public AnimationClip clip { get; set; }

		public bool playAutomatically { get; set; } = true;

		public AnimationState this[string name] { get { return State(name); } }

		void IEngineCloneCallback.AfterClone()
		{
			for (var i = 0; i < m_states.Count; i++)
				m_states[i] = new AnimationState(m_states[i].name, m_states[i].clip);
		}

		AnimationState State(string name)
		{
			foreach (var s in m_states)
				if (s.name == name)
					return s;
			if (name != null && Placeholders.enabled && gameObject != null && gameObject.m_isPlaceholder)
			{
				var blank = new AnimationClip();
				blank.m_name = name;
				var state = new AnimationState(name, blank);
				m_states.Add(state);
				return state;
			}
			return null;
		}

		public AnimationClip GetClip(string name)
		{
			var s = State(name);
			return s != null ? s.clip : null;
		}

		public void AddClip(AnimationClip clip, string newName)
		{
			if (clip == null)
				return;
			m_states.RemoveAll(s => s.name == newName);
			m_states.Add(new AnimationState(newName, clip));
		}

		public void RemoveClip(AnimationClip clip)
		{
			foreach (var s in m_states.ToArray())
			{
				if (s.clip != clip)
					continue;
				m_states.Remove(s);
				m_queue.Remove(s);
				if (m_current == s)
					m_current = null;
			}
		}

		public AnimationState PlayQueued(string animation) { return PlayQueued(animation, QueueMode.CompleteOthers, PlayMode.StopSameLayer); }

		public AnimationState PlayQueued(string animation, QueueMode queue) { return PlayQueued(animation, queue, PlayMode.StopSameLayer); }

		/// <summary>PlayNow starts at once; CompleteOthers starts when the playing state has ended.</summary>
		public AnimationState PlayQueued(string animation, QueueMode queue, PlayMode mode)
		{
			var s = State(animation);
			if (s == null)
				return null;
			if (queue == QueueMode.PlayNow || m_current == null)
			{
				m_queue.Clear();
				Start(s);
			}
			else
				m_queue.Add(s);
			return s;
		}

		public void Stop()
		{
			m_queue.Clear();
			if (m_current != null)
				m_current.m_time = 0f;
			m_current = null;
			s_playing.Remove(this);
		}

		void Start(AnimationState s)
		{
			m_current = s;
			s.m_time = 0f;
			m_firedUpTo = -1f;
			if (!s_playing.Contains(this))
				s_playing.Add(this);
		}

		internal override void EngineOnEnable()
		{
			if (playAutomatically && clip != null && m_current == null)
			{
				var s = m_states.Find(x => x.clip == clip);
				if (s == null)
				{
					s = new AnimationState(clip.name, clip);
					m_states.Add(s);
				}
				Start(s);
			}
		}

		internal override void EngineOnDisable() { Stop(); }

		/// <summary>Advances every playing Animation by the frame's deltaTime (called after Update).</summary>
		internal static void TickAll()
		{
			if (s_playing.Count == 0)
				return;
			foreach (var a in s_playing.ToArray())
				a.Tick(Time.deltaTime);
		}

		internal static void ClearAll() { s_playing.Clear(); }

		void Tick(float dt)
		{
			if (m_destroyed || m_current == null)
			{
				s_playing.Remove(this);
				return;
			}
			if (m_gameObject == null || !m_enabled || !m_gameObject.IsLive)
				return;
			var s = m_current;
			s.m_time += dt;
			if (s.clip != null)
			{
				foreach (var e in s.clip.m_events.ToArray())
				{
					if (e.time > m_firedUpTo && e.time <= s.m_time + 1e-6f)
					{
						Dispatch(e);
						if (m_current != s)
							return;
					}
				}
			}
			m_firedUpTo = Math.Max(m_firedUpTo, s.m_time);
			if (s.m_time < s.length)
				return;
			s.m_time = 0f;
			m_current = null;
			if (m_queue.Count > 0)
			{
				var next = m_queue[0];
				m_queue.RemoveAt(0);
				Start(next);
			}
			else
				s_playing.Remove(this);
		}

		void Dispatch(AnimationEvent e)
		{
			var received = false;
			foreach (var c in m_gameObject.m_components.ToArray())
			{
				var mb = c as MonoBehaviour;
				if (mb == null || mb.m_destroyed)
					continue;
				var done = false;
				for (var t = mb.GetType(); t != null && t != typeof(MonoBehaviour) && !done; t = t.BaseType)
				{
					foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
					{
						if (m.Name != e.functionName)
							continue;
						var ps = m.GetParameters();
						object[] args;
						if (ps.Length == 0)
							args = null;
						else if (ps.Length == 1 && ps[0].ParameterType == typeof(AnimationEvent))
							args = new object[] { e };
						else
							continue;
						try
						{
							m.Invoke(mb, args);
						}
						catch (TargetInvocationException ex)
						{
							Debug.LogException(ex.InnerException ?? ex, mb);
						}
						received = done = true;
						break;
					}
				}
			}
			if (!received)
				Debug.LogError("AnimationEvent '" + e.functionName + "' on object '" + name + "' has no receiver!");
		}
	}

	public class RuntimeAnimatorController : Object
	{
		/// <summary>The clips of the controller: none (there are no controller assets).</summary>
		public AnimationClip[] animationClips { get { return new AnimationClip[0]; } }
	}

	/// <summary>Overrides clips of a controller by clip name.</summary>
	public class AnimatorOverrideController : RuntimeAnimatorController
	{
		readonly Dictionary<string, AnimationClip> m_overrides = new Dictionary<string, AnimationClip>();

		public AnimatorOverrideController() { }

		public RuntimeAnimatorController runtimeAnimatorController { get; set; }

		/// <summary>The clip overriding the controller's clip of that name (null when not overridden).</summary>
		public AnimationClip this[string name]
		{
			get
			{
				AnimationClip c;
				return name != null && m_overrides.TryGetValue(name, out c) ? c : null;
			}
			set
			{
				if (name == null)
					return;
				if (value == null)
					m_overrides.Remove(name);
				else
					m_overrides[name] = value;
			}
		}
	}

	public sealed class AnimatorControllerParameter
	{
		public string name { get; set; }
	}

	public struct AnimatorStateInfo
	{
		internal int m_hash;
		internal float m_normalizedTime;

		public bool IsName(string name) { return m_hash != 0 && Animator.StringToHash(name) == m_hash; }

		public int fullPathHash { get { return m_hash; } }

		public int shortNameHash { get { return m_hash; } }

		public float normalizedTime { get { return m_normalizedTime; } }

		/// <summary>0: the states have no clips.</summary>
		public float length { get { return 0f; } }
	}

	public struct AnimatorClipInfo
	{
		internal AnimationClip m_clip;

		public AnimationClip clip { get { return m_clip; } }
	}

	/// <summary>
	/// Keeps parameters, layer weights, IK goals and the state last passed to Play/CrossFade per layer.
	/// There is no controller: states change only through Play/CrossFade; their clips are blank
	/// (length 0), so a started state reports normalizedTime 1.
	/// </summary>
	public class Animator : Behaviour
	{
		sealed class LayerState
		{
			internal int hash;
			internal float weight;
			internal AnimationClip clip;
		}

		static readonly Dictionary<int, string> s_names = new Dictionary<int, string>();

		[NonSerialized]
		readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
		[NonSerialized]
		readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
		[NonSerialized]
		readonly Dictionary<int, bool> m_bools = new Dictionary<int, bool>();
		[NonSerialized]
		readonly HashSet<int> m_triggers = new HashSet<int>();
		[NonSerialized]
		readonly List<int> m_parameters = new List<int>();
		[NonSerialized]
		readonly List<string> m_layerNames = new List<string> { "Base Layer" };
		[NonSerialized]
		readonly List<LayerState> m_layers = new List<LayerState> { new LayerState { weight = 1f } };
		[NonSerialized]
		readonly Dictionary<AvatarIKGoal, Vector3> m_ikPositions = new Dictionary<AvatarIKGoal, Vector3>();
		[NonSerialized]
		readonly Dictionary<AvatarIKGoal, Quaternion> m_ikRotations = new Dictionary<AvatarIKGoal, Quaternion>();
		[NonSerialized]
		readonly Dictionary<AvatarIKGoal, float> m_ikPositionWeights = new Dictionary<AvatarIKGoal, float>();
		[NonSerialized]
		readonly Dictionary<AvatarIKGoal, float> m_ikRotationWeights = new Dictionary<AvatarIKGoal, float>();

		/// <summary>A deterministic 32-bit hash of the name (FNV-1a); the same name always gives the same id.</summary>
		public static int StringToHash(string name)
		{
			if (name == null)
				return 0;
			unchecked
			{
				var h = 2166136261u;
				foreach (var ch in name)
				{
					h ^= ch;
					h *= 16777619u;
				}
				var id = (int)h;
				lock (s_names)
					s_names[id] = name;
				return id;
			}
		}

		static string NameOf(int id)
		{
			lock (s_names)
			{
				string n;
				return s_names.TryGetValue(id, out n) ? n : id.ToString();
			}
		}

		public RuntimeAnimatorController runtimeAnimatorController { get; set; }

		public bool applyRootMotion { get; set; }

		public float speed { get; set; } = 1f;

		public AnimatorCullingMode cullingMode { get; set; }

		/// <summary>True while the animator is enabled on an active object.</summary>
		public bool isInitialized { get { return m_gameObject != null && m_gameObject.IsLive && m_enabled; } }

		/// <summary>The parameters set so far (there is no controller to declare them).</summary>
		public AnimatorControllerParameter[] parameters
		{
			get
			{
				var list = new List<AnimatorControllerParameter>();
				foreach (var id in m_parameters)
					list.Add(new AnimatorControllerParameter { name = NameOf(id) });
				return list.ToArray();
			}
		}

		void Note(int id)
		{
			if (!m_parameters.Contains(id))
				m_parameters.Add(id);
		}

		public void SetFloat(string name, float value) { SetFloat(StringToHash(name), value); }

		public void SetFloat(int id, float value)
		{
			Note(id);
			m_floats[id] = value;
		}

		public float GetFloat(string name)
		{
			float v;
			return m_floats.TryGetValue(StringToHash(name), out v) ? v : 0f;
		}

		public void SetInteger(int id, int value)
		{
			Note(id);
			m_ints[id] = value;
		}

		public void SetBool(string name, bool value) { SetBool(StringToHash(name), value); }

		public void SetBool(int id, bool value)
		{
			Note(id);
			m_bools[id] = value;
		}

		public bool GetBool(string name)
		{
			bool v;
			return m_bools.TryGetValue(StringToHash(name), out v) && v;
		}

		public void SetTrigger(string name) { SetTrigger(StringToHash(name)); }

		public void SetTrigger(int id)
		{
			Note(id);
			m_triggers.Add(id);
		}

		public void ResetTrigger(string name) { m_triggers.Remove(StringToHash(name)); }

		/// <summary>Index of a layer; as no controller is loaded, a layer is made for each new name.</summary>
		public int GetLayerIndex(string layerName)
		{
			var i = m_layerNames.IndexOf(layerName);
			if (i >= 0)
				return i;
			m_layerNames.Add(layerName);
			m_layers.Add(new LayerState());
			return m_layers.Count - 1;
		}

		LayerState Layer(int layerIndex)
		{
			if (layerIndex < 0)
				layerIndex = 0;
			while (m_layers.Count <= layerIndex)
			{
				m_layerNames.Add("Layer " + m_layers.Count);
				m_layers.Add(new LayerState());
			}
			return m_layers[layerIndex];
		}

		public void SetLayerWeight(int layerIndex, float weight) { Layer(layerIndex).weight = weight; }

		public float GetLayerWeight(int layerIndex) { return layerIndex == 0 ? 1f : Layer(layerIndex).weight; }

		public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity)
		{
			var l = Layer(layer);
			l.hash = stateNameHash;
			l.clip = null;
		}

		public void CrossFade(string stateName, float normalizedTransitionDuration, int layer) { Play(StringToHash(stateName), layer); }

		public void CrossFade(int stateHashName, float normalizedTransitionDuration, int layer, float normalizedTimeOffset) { Play(stateHashName, layer); }

		public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
		{
			var l = Layer(layerIndex);
			return new AnimatorStateInfo { m_hash = l.hash, m_normalizedTime = l.hash == 0 ? 0f : 1f };
		}

		public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) { return new AnimatorStateInfo(); }

		public bool IsInTransition(int layerIndex) { return false; }

		/// <summary>One entry with the current state's blank clip.</summary>
		public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex)
		{
			var l = Layer(layerIndex);
			if (l.clip == null)
			{
				l.clip = new AnimationClip();
				l.clip.m_name = l.hash == 0 ? "" : NameOf(l.hash);
			}
			return new[] { new AnimatorClipInfo { m_clip = l.clip } };
		}

		/// <summary>Evaluates the animator now; with no controller there is nothing to evaluate.</summary>
		public void Update(float deltaTime) { }

		/// <summary>Back to the default (empty) state on every layer; triggers are cleared.</summary>
		public void Rebind()
		{
			foreach (var l in m_layers)
			{
				l.hash = 0;
				l.clip = null;
			}
			m_triggers.Clear();
		}

		public void StartPlayback() { }

		public void StopPlayback() { }

		public void SetIKPosition(AvatarIKGoal goal, Vector3 goalPosition) { m_ikPositions[goal] = goalPosition; }

		public void SetIKRotation(AvatarIKGoal goal, Quaternion goalRotation) { m_ikRotations[goal] = goalRotation; }

		public void SetIKPositionWeight(AvatarIKGoal goal, float value) { m_ikPositionWeights[goal] = value; }

		public void SetIKRotationWeight(AvatarIKGoal goal, float value) { m_ikRotationWeights[goal] = value; }
	}

	[Serializable]
	public class AnimationCurve
	{
		/// <summary>Curves are blank (no keys): always 0.</summary>
		public float Evaluate(float time) { return 0f; }
	}
}
