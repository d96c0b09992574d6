/*
 * Holds an avatar's 2D gun kick velocity and position, a bullet count and a rotation.
 */
using ES;
using ES.Constraints;
using BEPUutilities;

namespace Common.Game {

	[Require("avatar")]
	public struct GunKickState : IComponent {

		public Vector2 gunKickV;
		public Vector2 gunKickPos;
		public int bullets;
		public Quaternion rotation;

	}

}
