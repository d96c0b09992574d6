using ES;

namespace Common.Game {

	/// <summary>
	/// Achievement tag for killing a teammate. The entity is an achievement entity; the awarded client is in awardedClient.
	/// </summary>
	public struct TeamKill : IComponent {
	}

}
