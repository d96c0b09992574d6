using ES;

namespace Common.Game {

	/// <summary>
	/// Achievement tag for a kill from far away. The entity is an achievement entity; the awarded client is in awardedClient.
	/// </summary>
	public struct FarKill : IComponent {
	}

}
