/*
 * Component recording which item an avatar has equipped and in which slot.
 */
using ES;
using ES.Constraints;
using Common.Game.Physics;
using BEPUutilities;

namespace Common.Game
{
	public struct EquippedItem : IComponent
	{
		[Refer("avatar")]
		public ulong avatar;
		[Refer("items", "item")]
		public ulong item;
		public EquipmentSlot slot;
	}
}
