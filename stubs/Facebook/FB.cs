// Stand-in for the Facebook SDK for Unity (Facebook.Unity), written for this repository from what
// the client calls. Nothing is sent anywhere: Init completes locally (IsInitialized turns true and
// the callback runs before Init returns) and ActivateApp does nothing.

namespace Facebook.Unity
{
	public delegate void InitDelegate();

	public static class FB
	{
		public static bool IsInitialized { get; private set; }

		/// <summary>Marks the SDK initialized, then calls onInitComplete (if any).</summary>
		public static void Init(InitDelegate onInitComplete)
		{
			IsInitialized = true;
			if (onInitComplete != null)
				onInitComplete();
		}

		/// <summary>Does nothing: no app event is sent.</summary>
		public static void ActivateApp() { }
	}
}
