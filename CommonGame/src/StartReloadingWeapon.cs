using ES;
using ES.Constraints;

namespace Common.Game {

	/// <summary>
	/// Input action: start reloading the current weapon. The action entity carries the inputAction.
	/// </summary>
	[Require("inputAction")]
	public struct StartReloadingWeapon : IComponent {
	}

}
