/*
 * Component holding an explosion effect's position and expiry time.
 */
using ES;
using ES.Constraints;
using Common.Game.Physics;
using BEPUutilities;

namespace Common.Game
{
	public struct ExplosionEffect : IComponent
	{
		public Vector3 position;
		[Size(24)]
		public int expireTime;
	}
}
