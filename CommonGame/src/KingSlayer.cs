using ES;

namespace Common.Game {

	/// <summary>
	/// Achievement tag for killing the enemy with the best score. The entity is an achievement entity; the awarded client is in awardedClient.
	/// </summary>
	public struct KingSlayer : IComponent {
	}

}
