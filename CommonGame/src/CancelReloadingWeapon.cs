using ES;
using ES.Constraints;

namespace Common.Game {

	/// <summary>
	/// Input action: cancel the reload in progress. The action entity carries the inputAction.
	/// </summary>
	[Require("inputAction")]
	public struct CancelReloadingWeapon : IComponent {
	}

}
