using ES;

namespace Common.Game {

	/// <summary>
	/// Achievement tag for a kill that ends a streak of own deaths. The entity is an achievement entity; the awarded client is in awardedClient.
	/// </summary>
	public struct ComeBack : IComponent {
	}

}
