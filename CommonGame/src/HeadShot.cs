using ES;

namespace Common.Game {

	/// <summary>
	/// Achievement tag for a kill by a head shot. The entity is an achievement entity; the awarded client is in awardedClient.
	/// </summary>
	public struct HeadShot : IComponent {
	}

}
