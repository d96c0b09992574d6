using ES;

namespace Common.Game {

	/// <summary>
	/// Achievement tag for a streak of rescue kills. The entity is an achievement entity; the awarded client is in awardedClient.
	/// </summary>
	public struct Rescuer : IComponent {
	}

}
