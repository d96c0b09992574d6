/*
 * Carries one movement input: yaw, pitch, a 2D wish direction and a jump flag, plus a mannequin id
 * and hit box type marked DontPack.
 */
using ES;
using BEPUutilities;
using Common.Game.Physics;

namespace Common.Game {

	public struct MoveAction : IComponent {

		public float yaw;
		public float pitch;
		public Vector2 wishDirection;
		public bool jump;
		[DontPack] public ulong mannequinAtGunPoint;
		[DontPack] public HitBoxType hitBoxType;

	}

}
