using ES;

namespace Common.Game {

	/// <summary>
	/// Input: the avatar pressed the quick-time button this tick. Keyed by the avatar id.
	/// </summary>
	public struct QteAction : IComponent {
	}

}
