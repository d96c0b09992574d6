// Stand-in for the Unity engine API, written for this repository (the engine itself is not rebuilt).
// UnityEvent and UnityAction: Invoke calls the listeners added with AddListener, in order.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
	public delegate void UnityAction();

	public delegate void UnityAction<T0>(T0 arg0);

	public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

	/// <summary>
	/// Base of the events. There are no persistent (inspector-set) listeners in this stand-in, so the
	/// persistent count is 0.
	/// </summary>
	[Serializable]
	public abstract class UnityEventBase
	{
		public int GetPersistentEventCount() { return 0; }

		public abstract void RemoveAllListeners();

		/// <summary>A new event of the same type without listeners (what Instantiate gives a clone).</summary>
		internal UnityEventBase CloneEmpty() { return (UnityEventBase)Activator.CreateInstance(GetType(), true); }
	}

	[Serializable]
	public class UnityEvent : UnityEventBase
	{
		readonly List<UnityAction> m_calls = new List<UnityAction>();

		public void AddListener(UnityAction call)
		{
			if (call != null)
				m_calls.Add(call);
		}

		public void RemoveListener(UnityAction call) { m_calls.RemoveAll(c => c == call); }

		public override void RemoveAllListeners() { m_calls.Clear(); }

		public void Invoke()
		{
			foreach (var call in m_calls.ToArray())
				call();
		}
	}

	[Serializable]
	public class UnityEvent<T0> : UnityEventBase
	{
		readonly List<UnityAction<T0>> m_calls = new List<UnityAction<T0>>();

		public void AddListener(UnityAction<T0> call)
		{
			if (call != null)
				m_calls.Add(call);
		}

		public void RemoveListener(UnityAction<T0> call) { m_calls.RemoveAll(c => c == call); }

		public override void RemoveAllListeners() { m_calls.Clear(); }

		public void Invoke(T0 arg0)
		{
			foreach (var call in m_calls.ToArray())
				call(arg0);
		}
	}
}
