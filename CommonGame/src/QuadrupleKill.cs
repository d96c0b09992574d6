using ES;

namespace Common.Game {

	/// <summary>
	/// Achievement tag for four kills in quick succession. The entity is an achievement entity; the awarded client is in awardedClient.
	/// </summary>
	public struct QuadrupleKill : IComponent {
	}

}
