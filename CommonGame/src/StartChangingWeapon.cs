using ES;
using ES.Constraints;

namespace Common.Game {

	/// <summary>
	/// Input action: start changing to the other weapon. The action entity carries the inputAction.
	/// </summary>
	[Require("inputAction")]
	public struct StartChangingWeapon : IComponent {
	}

}
