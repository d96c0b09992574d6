using ES;

namespace Common.Game {

	/// <summary>
	/// Achievement tag for a kill made while in the air. The entity is an achievement entity; the awarded client is in awardedClient.
	/// </summary>
	public struct JumpKill : IComponent {
	}

}
