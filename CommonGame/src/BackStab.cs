using ES;

namespace Common.Game {

	/// <summary>
	/// Achievement tag for a kill from behind the victim. The entity is an achievement entity; the awarded client is in awardedClient.
	/// </summary>
	public struct BackStab : IComponent {
	}

}
