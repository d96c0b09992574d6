// Stand-in for the Unity Ads SDK (UnityEngine.Advertisements), written for this repository from
// what the client calls. There is no ad service: Initialize contacts nothing, no placement is ever
// ready, and Show reports ShowResult.Failed to the options' callback at once, so no reward is given.
using System;

namespace UnityEngine.Advertisements
{
	public enum ShowResult
	{
		Failed,
		Finished = 2,
	}

	public class ShowOptions
	{
		/// <summary>Called with the outcome of Show.</summary>
		public Action<ShowResult> resultCallback { get; set; }

		/// <summary>Id passed on to the ad service for server-side reward callbacks.</summary>
		public string gamerSid { get; set; }
	}

	public static class Advertisement
	{
		/// <summary>Does nothing: there is no ad service to reach.</summary>
		public static void Initialize(string gameId, bool testMode) { }

		/// <summary>Always false: no ad is ever loaded.</summary>
		public static bool IsReady(string placementId) { return false; }

		/// <summary>Shows nothing; the callback gets ShowResult.Failed before Show returns.</summary>
		public static void Show(string placementId, ShowOptions options)
		{
			if (options != null && options.resultCallback != null)
				options.resultCallback(ShowResult.Failed);
		}
	}
}
