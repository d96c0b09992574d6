using ES;

namespace Common.Game {

	/// <summary>
	/// Marks a client whose kick message has come due, so the client is to be kicked.
	/// </summary>
	public struct Kick : IComponent {
	}

}
