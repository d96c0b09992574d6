using ES;

namespace Common.Game {

	/// <summary>
	/// Achievement tag for an assist on another player's kill. The entity is an achievement entity; the awarded client is in awardedClient.
	/// </summary>
	public struct AssistKill : IComponent {
	}

}
