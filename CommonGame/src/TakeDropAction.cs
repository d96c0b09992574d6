using ES;
using ES.Constraints;

namespace Common.Game {

	/// <summary>
	/// Input action: take the nearest drop in reach. The action entity carries the inputAction.
	/// </summary>
	[Require("inputAction")]
	public struct TakeDropAction : IComponent {
	}

}
