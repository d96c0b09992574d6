namespace Common.Debug
{
	/// <summary>
	/// The log interface of the game state, networking, physics and schema checks. Logger
	/// implements it with a ring buffer.
	/// </summary>
	public interface ILogger
	{
		void Log(LogTag type, string message, ulong entity = 0);
		void Trace(LogTag type, string message, ulong entity = 0);
		void Warning(LogTag type, string message, ulong entity = 0);
		void Error(LogTag type, string message, ulong entity = 0);
		void Fatal(LogTag type, string message, ulong entity = 0);
	}

	// lower values are more severe: a record is kept when its level is at or below the logger's minLevel
	public enum LogLevel
	{
		Fatal,
		Error,
		Warning,
		Info,
		Ok,
		Trace
	}

	public enum LogTag
	{
		APPLICATION_ERROR_CLIENT,
		Analytics,
		Auth,
		Authority,
		Avatar,
		BusinessLogic,
		CLIENT_UI,
		Card,
		CatalogItem,
		CharacterController,
		Client,
		Clothes,
		Common,
		CommonFacade,
		Core,
		DEBUG,
		FATAL_ERROR,
		GUI,
		Game,
		GameState,
		Gameplay,
		General,
		Inventory,
		Items,
		LOG_ERROR,
		LobbyClient,
		MANAGERS,
		MAP,
		Machine,
		MainMenuLocal,
		Match,
		NETWORK,
		NetworkGSClient,
		PURCHASE,
		Process,
		Profile,
		ResourceLoading,
		Resources,
		SERVER_STATE,
		Scene,
		Schema,
		UI,
		USER_INTERFACE,
		UTILITIES,
		UnityView,
		View,
		Weapon
	}
}
