using ES;

namespace Common.Game {

	/// <summary>
	/// Achievement tag for the first kill of the match. The entity is an achievement entity; the awarded client is in awardedClient.
	/// </summary>
	public struct FirstKill : IComponent {
	}

}
