using ES;

namespace Common.Game {

	/// <summary>
	/// Request to destroy the avatar with this id at the end of the tick.
	/// </summary>
	public struct DestroyAvatar : IComponent {
	}

}
