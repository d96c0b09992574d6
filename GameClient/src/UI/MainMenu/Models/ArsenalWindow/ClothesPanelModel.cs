/*
 * Keeps the clothes tab data: the user's owned clothes sorted by Id, the items equipped in the
 * first loadout keyed by slot, and every armor item from ItemsManager. The public properties
 * rebuild all three from the lobby profile on first access. After that they return cached lists
 * until OnUserInfoRefresh is called again. The catalog list is ordered so owned items come first,
 * then by level requirement and craft soft-currency cost. That ordering uses FindItemInPossessed,
 * a binary search that depends on the owned list being sorted by Id.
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
	/// Defines information about clothes 
	/// </summary>
	public class ClothesPanelModel
	{
		public EquipItemInfo selectedItem;
		
		public List<EquipItemPossession> Possesed
		{
			get
			{
				if(!wasRefreshed)
				{
					OnUserInfoRefresh();
				}
				return possesed;
			}
		}
		
		public Dictionary<EquipmentSlot, EquipItemPossession> EquippedItems
		{
			get
			{
				if(!wasRefreshed)
				{
					OnUserInfoRefresh();
				}
				return equippedItems;
			}
		}
		
		private List<EquipItemPossession> possesed = new List<EquipItemPossession>();
		private Dictionary<EquipmentSlot, EquipItemPossession> equippedItems = new Dictionary<EquipmentSlot, EquipItemPossession>();
		/// <summary>
		/// Set at the start of OnUserInfoRefresh, before sorting. The sort comparer reads Possesed,
		/// and without the flag that read would start another refresh.
		/// </summary>
		private bool wasRefreshed;
		private List<EquipItemInfo> allClothes;
		
		public List<EquipItemInfo> AllClothes
		{
			get
			{
				if(!wasRefreshed)
				{
					OnUserInfoRefresh();
				}
				if(allClothes == null)
				{
					allClothes = new List<EquipItemInfo>();
					foreach (var item in ItemsManager.Instance.EquipItems)
					{
						if((item.ItemCategory & ItemCategory.Armor) == ItemCategory.Armor)
						{
							allClothes.Add(item);
						}
					}
					allClothes.Sort(ItemsListComparer);
				}
				return allClothes;
			}
		}
		
		/// <summary>
		/// Clears and rebuilds all three collections from scratch, so repeated calls do not
		/// duplicate entries.
		/// </summary>
		public void OnUserInfoRefresh()
		{
			wasRefreshed = true;
			if(allClothes == null)
			{
				allClothes = new List<EquipItemInfo>();
			}
			if(possesed == null)
			{
				possesed = new List<EquipItemPossession>();
			}
			if(equippedItems == null)
			{
				equippedItems = new Dictionary<EquipmentSlot, EquipItemPossession>();
			}
			allClothes.Clear();
			equippedItems.Clear();
			possesed.Clear();
			foreach (var item in LobbyNet.instance.CurrentProfile.EquipItemPossessions)
			{
				if(item.ResourceType == ResourceType.Clothes)
				{
					possesed.Add(item);
				}
				// Keeps possesed in ascending Id order, which FindItemInPossessed needs for its
				// binary search.
				possesed.Sort(delegate (EquipItemPossession item1, EquipItemPossession item2)
				              {
					return item1.Id.CompareTo(item2.Id);
				});
				// This check runs for every possession in the profile, not only clothes. A later
				// item in the same slot replaces an earlier one.
				if (LobbyNet.instance.CurrentProfile.Loadouts[0].IsContainsItem(item))
				{
					equippedItems[item.Slot] = item;
				}
			}
			foreach (var item in ItemsManager.Instance.EquipItems)
			{
				if((item.ItemCategory & ItemCategory.Armor) == ItemCategory.Armor)
				{
					allClothes.Add(item);
				}
			}
			// Must run after possesed is complete, since the comparer asks which items are owned.
			allClothes.Sort(ItemsListComparer);
		}

		/// <summary>
		/// Binary search over the Id-sorted owned list, with early exits for an empty list or an Id
		/// outside the first-to-last range. For example, with Ids [3,7,9] and a search for 9: index
		/// 1 holds 7, so first becomes 2. The loop then ends and the final check at index 2
		/// matches.
		/// </summary>
		public EquipItemPossession FindItemInPossessed(ulong itemId)
		{
			long estimateIndex = Possesed.Count - 1;
			long first = 0;
			long index = 0;
			
			if (Possesed.Count == 0) return null;
			if (Possesed[0].Id > itemId) return null;
			if (Possesed[Possesed.Count - 1].Id < itemId) return null;
			while (first < estimateIndex)
			{				
				index = first + ((estimateIndex - first) / 2);
				if (itemId == Possesed[(int)index].Id)
				{
					return Possesed[(int)index];
				}
				else if (itemId < Possesed[(int)index].Id)
				{
					estimateIndex = index;
				}
				else
				{
					first = index + 1;
				}
			}

			// The loop narrows to a single candidate without testing it, so that candidate is
			// compared here.
			if (Possesed[(int)estimateIndex].Id == itemId) {
				return Possesed [(int)estimateIndex];
			}
			else
			{
				return null;	
			}
		}
		
		/// <summary>
		/// Orders null items first, owned items before unowned ones, and then by level requirement.
		/// Ties are broken by the craft recipe's soft-currency cost.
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
