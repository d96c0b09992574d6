// Stand-in for the Unity engine API, written for this repository (the engine itself is not rebuilt).
// Java bridge as on a platform without Java: every call does nothing and returns the default value.
// (The client reaches Java only on devices; it checks Application.isEditor first.)

namespace UnityEngine
{
	public class AndroidJavaObject
	{
		internal AndroidJavaObject() { }

		public void CallStatic(string methodName, params object[] args) { }

		public ReturnType CallStatic<ReturnType>(string methodName, params object[] args) { return default(ReturnType); }

		public FieldType GetStatic<FieldType>(string fieldName) { return default(FieldType); }
	}

	public class AndroidJavaClass : AndroidJavaObject
	{
		public AndroidJavaClass(string className) { }
	}

	public static class AndroidJNI
	{
		public static int AttachCurrentThread() { return 0; }

		public static int DetachCurrentThread() { return 0; }
	}
}
