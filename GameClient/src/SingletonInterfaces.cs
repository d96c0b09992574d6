namespace GameClient
{
	// the steps SingletonManager runs on the singletons registered with it

	public interface IInitializator
	{
		void Initialize();
	}

	public interface IPostInitializator
	{
		void PostInitialize();
	}

	public interface ILateInitializator
	{
		void LateInitialize();
	}

	public interface IUpdater
	{
		void Update();
	}

	public interface IDestructor
	{
		void Destroy();
	}
}
