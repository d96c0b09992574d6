/*
 * Gun barrel state: height, observation time, current and previous direction and position, and the
 * mannequin and hit box aimed at, both DontPack.
 */
using ES;
using ES.Constraints;
using Common.Game.Physics;
using BEPUutilities;

namespace Common.Game
{
	public struct BarrelDirection : IComponent
	{
		public float gunHeight;
		[Size(24)]
		public int observeTime;

		public Vector3 gunDirection;
		public Vector3 gunPosition;
		public Vector3 prevGunDirection;
		public Vector3 prevGunPosition;

		[DontPack]
		public ulong mannequinAtGunPoint;
		[DontPack]
		public HitBoxType hitBoxType;
	}
}
