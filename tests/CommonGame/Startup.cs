using Common.Game;

namespace Tests.CommonGame
{
	// what the client sets up before a match (Singleton.Initialize), with the IL emitted at runtime
	// instead of loaded from the pregenerated assembly
	static class Startup
	{
		static Startup()
		{
			InterpolatorGame.Init();
			DataPackerGame.Init();
			Protocol.Init();
			ILUtilities.Initer.Init();
		}

		public static void Run()
		{
		}
	}
}
