/*
 * Helpers that edit the equipped rows of a user's tables and work out the extraction free time
 * from a possession amount.
 */
using System;

namespace Common.Lobby
{
	public static class Functions
	{
		public static void EquipPossession(UserTables userTables, ulong id, ulong loadout, ulong possession, EquipmentSlot slot)
		{
			userTables.equipped.Delete(id);
			userTables.equipped.Add(id, new Equipped()
				{ 
					loadout = loadout,
					possession = possession,
					slot = slot
				});
		}

		public static void UnequipPossession(UserTables userTables, ulong loadout, EquipmentSlot slot)
		{
			var id = userTables.equipped.First(e => e.loadout == loadout && e.slot == slot);
			userTables.equipped.Delete(id);
		}

		public static TimeSpan GetExtractFreeTime(UserTables userTables, ulong accountId, ulong itemId)
		{
			var baseFreeTime = TimeSpan.FromMinutes(5);
			var possessionId = userTables.possession.First(p => p.item == itemId && p.account == accountId);
			// A zero id means no matching possession. Otherwise the result is 5 minutes plus one
			// minute per unit beyond the first, so an amount of 3 gives 7 minutes.
			if (possessionId == 0)
			{
				return TimeSpan.Zero;
			}
			int extractorAmount = userTables.possession.GetCopy(possessionId).amount;
			return baseFreeTime + TimeSpan.FromMinutes(extractorAmount-1);
		}
	}
}
