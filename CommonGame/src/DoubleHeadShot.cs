using ES;

namespace Common.Game {

	/// <summary>
	/// Achievement tag for a second head shot kill within the head shot window. The entity is an achievement entity; the awarded client is in awardedClient.
	/// </summary>
	public struct DoubleHeadShot : IComponent {
	}

}
