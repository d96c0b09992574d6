using ES;

namespace Common.Game {

	/// <summary>
	/// Marks an entity as a character (avatar or NPC).
	/// </summary>
	public struct Character : IComponent {
	}

}
