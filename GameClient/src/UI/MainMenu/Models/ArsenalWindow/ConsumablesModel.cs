/*
 * Keeps the consumables tab data, following the same lazy refresh pattern as the clothes model.
 * The first read of a public property rebuilds the owned consumables, the first loadout's equipped
 * items by slot, and the consumable catalog. After that, the cached lists are returned until
 * RefreshUserInfo is called again. The catalog is sorted with owned items first, then by level
 * requirement and craft soft-currency cost. Ownership is looked up through ItemsManager's shared
 * search helper.
 */
using Common;
using System;
using System.Collections.Generic;
using GameClient.Network;
using Common.Debug;
using GameClient.Resources;

namespace GameClient.UI.MainMenu.Models.ArsenalWindow
{
	/// <summary>
	/// Defines information about consumables 
	/// </summary>
	public sealed class ConsumablesModel
	{
		public EquipItemInfo selectedItem;

		public List<EquipItemPossession> Possessed
		{
			get
			{
				if (!wasRefreshed)
				{
					RefreshUserInfo();
				}
				return possesed;
			}
		}

		public Dictionary<EquipmentSlot, EquipItemPossession> EquippedItems
		{
			get
			{
				if (!wasRefreshed)
				{
					RefreshUserInfo();
				}
				return equippedItems;
			}
		}

		private List<EquipItemPossession> possesed = new List<EquipItemPossession>();
		private Dictionary<EquipmentSlot, EquipItemPossession> equippedItems = new Dictionary<EquipmentSlot, EquipItemPossession>();
		/// <summary>
		/// Set first in RefreshUserInfo so the comparer's reads of Possessed during the sort do not
		/// start a nested refresh.
		/// </summary>
		private bool wasRefreshed;
		private List<EquipItemInfo> allItems;

		public List<EquipItemInfo> AllItems
		{
			get
			{
				if (!wasRefreshed)
				{
					RefreshUserInfo();
				}
				if(allItems == null)
				{
					allItems = new List<EquipItemInfo>();
					foreach (var item in ItemsManager.Instance.EquipItems)
					{
						if((item.ItemCategory & ItemCategory.Consumables) == ItemCategory.Consumables)
						{
							allItems.Add(item);
						}
					}
					allItems.Sort(ItemsListComparer);
				}
				return allItems;
			}
		}
		
		public void RefreshUserInfo()
		{
			wasRefreshed = true;
			if(allItems == null)
			{
				allItems = new List<EquipItemInfo>();
			}
			if(possesed == null)
			{
				possesed = new List<EquipItemPossession>();
			}
			if(equippedItems == null)
			{
				equippedItems = new Dictionary<EquipmentSlot, EquipItemPossession>();
			}
			allItems.Clear();
			equippedItems.Clear();
			possesed.Clear();
			// An item counts as a consumable when its category flags include the Consumables bit,
			// even if other bits are set too.
			foreach (var item in LobbyNet.instance.CurrentProfile.EquipItemPossessions)
			{
				if((item.ItemCategory & ItemCategory.Consumables) == ItemCategory.Consumables)
				{
					possesed.Add(item);
				}
				// Sorted by Id so FindItemInPossessed can search it by Id.
				possesed.Sort(delegate (EquipItemPossession item1, EquipItemPossession item2)
				              {
					return item1.Id.CompareTo(item2.Id);
				});
				// Equipped entries come from every possession in the first loadout, keyed by slot,
				// with the last match per slot kept.
				if (LobbyNet.instance.CurrentProfile.Loadouts[0].IsContainsItem(item))
				{
					equippedItems[item.Slot] = item;
				}
			}
			foreach (var item in ItemsManager.Instance.EquipItems)
			{
				if((item.ItemCategory & ItemCategory.Consumables) == ItemCategory.Consumables)
				{
					allItems.Add(item);
				}
			}
			allItems.Sort(ItemsListComparer);
		}

		/// <summary>
		/// Reads through Possessed, so the first call can trigger a full refresh.
		/// </summary>
		public EquipItemPossession FindItemInPossessed(ulong itemId)
		{
			return ItemsManager.Instance.SearchItemInCollection<EquipItemPossession>(itemId, Possessed);
		}
		
		/// <summary>
		/// Owned items sort before unowned ones, and null items before both. Within each group the
		/// order is by level requirement, then craft soft-currency cost.
		/// </summary>
		private int ItemsListComparer(EquipItemInfo item1, EquipItemInfo item2)
		{
			if(item1 == null)
			{
				if(item2 == null)
				{
					return 0;
				}
				else
				{
					return -1;
				}
			}
			else if(item2 == null)
			{
				return 1;
			}

			if(FindItemInPossessed(item1.Id) == null)
			{
				if(FindItemInPossessed(item2.Id) == null)
				{
					int result = item1.LevelRequirement.CompareTo(item2.LevelRequirement);
					if(result == 0)
					{
						return item1.CraftRecipe.SoftCurrency.CompareTo(item2.CraftRecipe.SoftCurrency);
					}
					else
					{
						return result;
					}
				}
				else
				{
					return 1;
				}
			}
			else if(FindItemInPossessed(item2.Id) == null)
			{
				return -1;
			}
			int result2 = item1.LevelRequirement.CompareTo(item2.LevelRequirement);
			if(result2 == 0)
			{
				return item1.CraftRecipe.SoftCurrency.CompareTo(item2.CraftRecipe.SoftCurrency);
			}
			else
			{
				return result2;
			}
		}
	}
}
