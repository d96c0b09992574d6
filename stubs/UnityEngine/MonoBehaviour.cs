// Stand-in for the Unity engine API, written for this repository (the engine itself is not rebuilt).
// MonoBehaviour: script messages, coroutines, Invoke; yield instructions and async operations.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
	/// <summary>
	/// Base class of scripts. The player loop finds the message methods (Awake, OnEnable, Start, Update,
	/// LateUpdate, FixedUpdate, OnDisable, OnDestroy, OnApplicationQuit, OnApplicationPause) by
	/// reflection, whatever their visibility; an exception in one is logged and the loop goes on.
	/// </summary>
	public class MonoBehaviour : Behaviour
	{
		internal bool m_startCalled;
		internal bool m_registered;

		public static void print(object message) { Debug.Log(message); }

		internal override void EngineAwake() { Messages.Call(this, MessageId.Awake); }

		internal override void EngineOnEnable() { Messages.Call(this, MessageId.OnEnable); }

		internal override void EngineOnDisable() { Messages.Call(this, MessageId.OnDisable); }

		internal override void EngineOnDestroy() { Messages.Call(this, MessageId.OnDestroy); }

		// ---- coroutines ----

		public Coroutine StartCoroutine(IEnumerator routine)
		{
			if (routine == null)
				throw new NullReferenceException("routine is null");
			return Scheduler.Start(this, routine);
		}

		public void StopCoroutine(Coroutine routine)
		{
			if (routine != null)
				Scheduler.Stop(routine);
		}

		public void StopAllCoroutines() { Scheduler.StopAll(this); }

		// ---- Invoke ----

		public void Invoke(string methodName, float time) { Scheduler.AddInvoke(this, methodName, time); }

		public void CancelInvoke(string methodName) { Scheduler.CancelInvoke(this, methodName); }
	}

	/// <summary>Base of the objects a coroutine can yield to wait.</summary>
	public class YieldInstruction
	{
	}

	/// <summary>Handle of a running coroutine; yield it to wait until it ends.</summary>
	public sealed class Coroutine : YieldInstruction
	{
		internal MonoBehaviour m_owner;
		internal readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
		internal bool m_done;
		internal WaitKind m_wait;
		internal double m_untilExact;
		internal int m_frame;
		internal object m_waitObject;
		internal bool m_running;

		internal Coroutine() { }
	}

	internal enum WaitKind
	{
		NextFrame,
		ScaledTime,
		EndOfFrame,
		FixedUpdate,
		Coroutine,
		AsyncOperation,
	}

	public sealed class WaitForSeconds : YieldInstruction
	{
		internal float m_Seconds;

		public WaitForSeconds(float seconds) { m_Seconds = seconds; }
	}

	public sealed class WaitForEndOfFrame : YieldInstruction
	{
	}

	public sealed class WaitForFixedUpdate : YieldInstruction
	{
	}

	/// <summary>An operation that completes later; yield it in a coroutine to wait for it.</summary>
	public class AsyncOperation : YieldInstruction
	{
		bool m_isDone;

		public bool isDone { get { return IsDoneInternal(); } }

		internal virtual bool IsDoneInternal() { return m_isDone; }

		internal void Complete() { m_isDone = true; }
	}

	/// <summary>Done from the frame after the request, as a load takes at least a frame in Unity.</summary>
	public class ResourceRequest : AsyncOperation
	{
		internal Object m_asset;
		readonly int m_frame = Time.frameCount;

		internal override bool IsDoneInternal() { return base.IsDoneInternal() && Time.frameCount > m_frame; }

		public Object asset { get { return m_asset; } }
	}
}
