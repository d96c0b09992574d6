// Stand-in for the Unity engine API, written for this repository (the engine itself is not rebuilt).
// Namespaces the client imports without using their members (UnityEngine.Profiling,
// UnityEngine.SocialPlatforms); each holds one Unity type, without members, so the imports resolve.

namespace UnityEngine.Profiling
{
	public static class Profiler
	{
	}
}

namespace UnityEngine.SocialPlatforms
{
	public enum UserScope
	{
	}
}
