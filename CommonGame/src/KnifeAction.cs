using ES;
using ES.Constraints;

namespace Common.Game {

	/// <summary>
	/// Input action: strike with the knife. The action entity carries the inputAction.
	/// </summary>
	[Require("inputAction")]
	public struct KnifeAction : IComponent {
	}

}
