// Stand-in for the Unity engine API, written for this repository (the engine itself is not rebuilt).
// Namespaces the client imports without using their members (UnityEngine.Profiling,
// UnityEngine.SocialPlatforms); each holds the smallest Unity type so the imports resolve.

namespace UnityEngine.Profiling
{
	/// <summary>Profiler markers do nothing.</summary>
	public static class Profiler
	{
		public static void BeginSample(string name) { }

		public static void EndSample() { }
	}
}

namespace UnityEngine.SocialPlatforms
{
	public enum UserScope
	{
		Global,
		FriendsOnly,
	}
}
