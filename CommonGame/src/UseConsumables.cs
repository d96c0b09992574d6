using ES;

namespace Common.Game {

	/// <summary>
	/// Marks a client whose avatar spends consumables. Keyed by the client id.
	/// </summary>
	public struct UseConsumables : IComponent {
	}

}
