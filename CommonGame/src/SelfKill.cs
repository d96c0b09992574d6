using ES;

namespace Common.Game {

	/// <summary>
	/// Achievement tag for a kill of oneself; AchievementTables keeps it in suicide. The entity is an achievement entity; the awarded client is in awardedClient.
	/// </summary>
	public struct SelfKill : IComponent {
	}

}
