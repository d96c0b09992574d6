using ES;
using ES.Constraints;

namespace Common.Game {

	/// <summary>
	/// Input action: fire the current weapon. The action entity carries the inputAction.
	/// </summary>
	[Require("inputAction")]
	public struct ShotAction : IComponent {
	}

}
