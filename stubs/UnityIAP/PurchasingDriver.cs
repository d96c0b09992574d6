// Stand-in for Unity IAP's callback delivery, written for this repository. A hidden GameObject
// ("Unity IAP", DontDestroyOnLoad), created on first use, whose Update runs the queued store answers
// on the main thread. When the engine destroys it (PlayerLoop.Reset or Quit) the pending answers
// are dropped; the next call creates a new one. Used from the main thread only.
using System;
using System.Collections.Generic;

namespace UnityEngine.Purchasing
{
	internal sealed class PurchasingDriver : MonoBehaviour
	{
		static readonly List<Action> s_pending = new List<Action>();
		static PurchasingDriver s_instance;

		/// <summary>Queues an answer for the driver's next Update.</summary>
		internal static void Post(Action answer)
		{
			if (s_instance == null)
			{
				var go = new GameObject("Unity IAP");
				go.hideFlags = HideFlags.HideAndDontSave;
				DontDestroyOnLoad(go);
				s_instance = go.AddComponent<PurchasingDriver>();
			}
			s_pending.Add(answer);
		}

		void Update()
		{
			if (s_pending.Count == 0)
				return;
			var due = s_pending.ToArray();
			s_pending.Clear();
			foreach (var answer in due)
			{
				try
				{
					answer();
				}
				catch (Exception e)
				{
					Debug.LogException(e);
				}
			}
		}

		void OnDestroy()
		{
			if (!ReferenceEquals(s_instance, this))
				return;
			s_instance = null;
			s_pending.Clear();
		}
	}
}
