using ES;

namespace Common.Game {

	/// <summary>
	/// Achievement tag for killing a zombie. The entity is an achievement entity; the awarded client is in awardedClient.
	/// </summary>
	public struct ZombieKill : IComponent {
	}

}
