// Stand-in for BestHTTP's update pump (HTTPUpdateDelegator), written for this repository.
// A hidden GameObject ("HTTP Update Delegator", DontDestroyOnLoad) whose Update runs the finished-
// callbacks of requests, so they run on the main thread, once per frame, as in BestHTTP. As in
// BestHTTP, the first Send that has a callback creates it (so that Send belongs on the main
// thread). When the engine destroys it (PlayerLoop.Reset or Quit), the callbacks still pending are
// dropped, those of requests in flight included; the next Send creates a new one.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BestHTTP
{
	internal sealed class HTTPUpdateDelegator : MonoBehaviour
	{
		static readonly object s_lock = new object();
		static readonly List<Action> s_pending = new List<Action>();
		static HTTPUpdateDelegator s_instance;
		static int s_generation;

		/// <summary>Creates the driver if there is none; returns the generation to post callbacks under.</summary>
		internal static int EnsureInstance()
		{
			lock (s_lock)
			{
				if (s_instance == null)
				{
					var go = new GameObject("HTTP Update Delegator");
					go.hideFlags = HideFlags.HideAndDontSave;
					DontDestroyOnLoad(go);
					s_instance = go.AddComponent<HTTPUpdateDelegator>();
				}
				return s_generation;
			}
		}

		/// <summary>Queues a callback for the driver's next Update (from any thread).</summary>
		internal static void Post(int generation, Action callback)
		{
			lock (s_lock)
			{
				if (generation == s_generation)
					s_pending.Add(callback);
			}
		}

		void Update()
		{
			Action[] due;
			lock (s_lock)
			{
				if (s_pending.Count == 0)
					return;
				due = s_pending.ToArray();
				s_pending.Clear();
			}
			foreach (var callback in due)
			{
				try
				{
					callback();
				}
				catch (Exception e)
				{
					Debug.LogException(e);
				}
			}
		}

		void OnDestroy()
		{
			lock (s_lock)
			{
				if (!ReferenceEquals(s_instance, this))
					return;
				s_instance = null;
				s_generation++;
				s_pending.Clear();
			}
		}
	}
}
