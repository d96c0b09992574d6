/*
 * Holds craft material data for the store panel: the user's materials with a non-zero amount, and
 * the first member of each material upgrade chain. Chains are linked through WorseRelative and
 * BetterRelative. The owned list is rebuilt on first access or on RefreshUserInfo, while the chain
 * list is built once and cached. Lookups by Id use a private binary search.
 */
using Common;
using GameClient.Network;
using System;
using System.Collections.Generic;

namespace GameClient.UI.MainMenu.Models.ArsenalWindow
{
	/// <summary>
	/// Defines information about craft materials.
	/// </summary>
	public sealed class StorePanelModel
	{
		List<MaterialPossession> materialPossessions = new List<MaterialPossession>();
		private List<CraftMaterial> materialFamiliesFirst;
		private bool wasItemsInited;
		public CraftMaterial TargetItem;

		/// <summary>
		/// Walks each material down to the start of its chain and keeps each chain start once. A
		/// material with no better relative is left out. For example, A→B→C yields A once, while a
		/// lone material D yields nothing.
		/// </summary>
		public List<CraftMaterial> MaterialFamiliesFirst
		{
			get
			{
				if (materialFamiliesFirst == null) 
				{
					materialFamiliesFirst = new List<CraftMaterial>();
					// Only used to remember which chain starts were already added.
					Stack<ulong> materialFamilyIds = new Stack<ulong> ();
					
					foreach(CraftMaterial material in ItemsManager.Instance.CraftMaterials)	
					{
						CraftMaterial familyFirst = FindFirstMaterialInChain (material);
						if(!materialFamilyIds.Contains(familyFirst.Id) && familyFirst.BetterRelative != null)
						{
							materialFamiliesFirst.Add(familyFirst);
							materialFamilyIds.Push(familyFirst.Id);
						}
					}
				}	
				return materialFamiliesFirst;
			}
		}

		public List<MaterialPossession> MaterialPossessions
		{
			get
			{
				if(!wasItemsInited)
				{
					RefreshUserInfo();
				}
				return materialPossessions;
			}
		}

		/// <summary>
		/// Rebuilds the list each time, dropping materials whose amount is zero.
		/// </summary>
		public void RefreshUserInfo()
		{
			wasItemsInited = true;
			materialPossessions.Clear();
			foreach (var item in LobbyNet.instance.CurrentProfile.MaterialPossessions)
			{
				if(item.Amount != 0)
				{
					materialPossessions.Add(item);
				}
			}
		}

		public MaterialPossession FindMaterialPossession(ulong id)
		{
			return SearchItemInCollection<MaterialPossession>(id, MaterialPossessions);
		}

		/// <summary>
		/// Binary search that expects the list in ascending Id order. It returns default, which is
		/// null for these reference types, when the list is empty, the Id is out of range or no
		/// entry matches.
		/// </summary>
		TItemInfo SearchItemInCollection<TItemInfo> (ulong itemId, List<TItemInfo> itemInfoCollection) where TItemInfo : BaseItemInfo
		{
			long estimateIndex = itemInfoCollection.Count - 1;
			long first = 0;
			long index = 0;
			
			if (itemInfoCollection.Count == 0) return default(TItemInfo);
			if (itemInfoCollection[0].Id > itemId) return default(TItemInfo);
			if (itemInfoCollection[itemInfoCollection.Count - 1].Id < itemId) return default(TItemInfo);
			while (first < estimateIndex)
			{				
				index = first + ((estimateIndex - first) / 2);
				if (itemId == itemInfoCollection[(int)index].Id)
				{
					return itemInfoCollection[(int)index];
				}
				else if (itemId < itemInfoCollection[(int)index].Id)
				{
					estimateIndex = index;
				}
				else
				{
					first = index + 1;
				}
			}
			// The loop ends with one untested candidate, which is checked here.
			if (itemInfoCollection[(int)estimateIndex].Id == itemId)
			{
				return itemInfoCollection[(int)estimateIndex];
			}
			else
			{
				return default(TItemInfo);	
			}
		}

		/// <summary>
		/// Follows WorseRelative links until none remain, so a material with no worse relative is
		/// returned unchanged.
		/// </summary>
		CraftMaterial FindFirstMaterialInChain(CraftMaterial material) {
			CraftMaterial res = material;
			while(res.WorseRelative != null) {
				res = res.WorseRelative;
			};
			return res;
		}
	}
}
