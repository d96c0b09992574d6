using ES;

namespace Common.Game {

	/// <summary>
	/// Achievement tag for killing the last player who killed you. The entity is an achievement entity; the awarded client is in awardedClient.
	/// </summary>
	public struct Revenge : IComponent {
	}

}
