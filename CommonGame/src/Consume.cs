using ES;

namespace Common.Game {

	/// <summary>
	/// Marks a possession whose consumable is spent by the spawning avatar. Keyed by the possession id.
	/// </summary>
	public struct Consume : IComponent {
	}

}
