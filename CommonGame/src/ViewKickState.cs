/*
 * Holds an avatar's view kick state: new and current kick velocity, kick position, roll velocity
 * and position, previous position, center acceleration, a bullet count, a first-shot flag and a
 * rotation.
 */
using ES;
using ES.Constraints;
using BEPUutilities;

namespace Common.Game {

	[Require("avatar")]
	public struct ViewKickState : IComponent {

		public Vector2 newViewKickV;
		public Vector2 viewKickV;
		public Vector2 viewKickPos;
		public float viewKickRollV;
		public float viewKickRollPos;
		public Vector2 prevViewKickPos;
		public Vector2 viewKickCenterAcc;
		public int bullets;
		public bool isFirstShot;
		public Quaternion rotation;

	}

}
