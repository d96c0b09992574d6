/*
 * Component recording a corpse's destroy time and the damage type.
 */
using ES;
using ES.Constraints;
using Common.Game.Physics;
using BEPUutilities;

namespace Common.Game
{
	public struct Corpse : IComponent
	{
		[Size(24)]
		public int destroyTime;
		public Damage.DamageType dmgType;
	}
}
