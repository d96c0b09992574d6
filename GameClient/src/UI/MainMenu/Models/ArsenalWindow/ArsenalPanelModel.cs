/*
 * Collects the per-tab models of the arsenal window and answers questions about a single item
 * using the current lobby profile and user info: whether it is unlocked, bought or equipped. It
 * also builds a table on first request and then reuses it. The table maps each arsenal group
 * number to the upgrade points and hard-currency price needed to open that group. It is derived
 * from the bundles, bundle requirements and prices held by ItemsManager. Because the table is
 * filled only once, later changes to that data are not reflected in it.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using UnityEngine;
using System;
using System.IO;
using Debug = UnityEngine.Debug;
using Path = System.IO.Path;

using Common;
using Common.Debug;
using System.Linq;
using GameClient.Network;
using GameClient.UI.MainMenu;
using UnityEngine.SocialPlatforms;

namespace GameClient.UI.MainMenu.Models.ArsenalWindow
{
	/// <summary>
	/// Defines information about items in the store.
	/// </summary>
	public class ArsenalPanelModel
	{
		public MainMenu.WeaponListModel WeaponsListModel = new MainMenu.WeaponListModel ();
		public ConsumablesModel ConsumablesModel = new ConsumablesModel ();
		public ClothesPanelModel ClothesPanelModel = new ClothesPanelModel ();
		public UpgradesWindowModel UpgradesWindowModel = new UpgradesWindowModel ();
		public StorePanelModel StorePanelModel = new StorePanelModel ();
		public LeaseItemsListModel LeaseItemsListModel = new LeaseItemsListModel ();


		/// <summary>
		/// Filled lazily by FillArsenalGroupRequirements and keyed by the arsenal group that a
		/// bundle opens; null until the first GetGroupRequirement call.
		/// </summary>
		private Dictionary<int, ArsenalGroupRequirement> arsenalGroupsOpenRequirements;

		/// <summary>
		/// A null item is logged and reported as locked instead of throwing.
		/// </summary>
		public bool GetIsItemUnlocked(EquipItemInfo item)
		{
			if (item == null)
			{
				ClientMonitor.logger.Log(LogTag.APPLICATION_ERROR_CLIENT, "Item == null and can not be unlocked!");
				return false;
			}

			int userLevel = MainMenuApplication.Instance.Model.UserInfoModel.UserLevel;
			int userArsenalGroup = MainMenuApplication.Instance.Model.UserInfoModel.ArsenalGroup;

			// Both limits must hold. For example, an item needing level 5 and group 2 stays locked
			// for a level 6 user in group 1.
			return (item.LevelRequirement <= userLevel) && (item.ArsenalGroup <= userArsenalGroup) ? true : false;
		}

		public bool GetIsItemBought(EquipItemInfo item)
		{
			// Treats any non-zero possession id returned by the profile as owned.
			return LobbyNet.instance.CurrentProfile.QueryPossessionId(item.Id) != 0;
		}

		public EquipItemPossession TryGetPossession(EquipItemInfo item)
		{
			// Returns null when the profile holds no possession with this item's Id.
			return LobbyNet.instance.CurrentProfile.EquipItemPossessions.Find (it => it.Id == item.Id);
		}
		
		public bool GetIsItemEquipped(EquipItemInfo item)
		{
			// Compares only the Id stored in the current loadout under the item's own slot, so the
			// slot must be present in Content.
			return LobbyNet.instance.CurrentProfile.CurrentLoadout.Content[item.Slot].Id == item.Id;
		}

		/// <summary>
		/// Returns null for a group that no bundle opens, since TryGetValue leaves a reference type
		/// at its default.
		/// </summary>
		public ArsenalGroupRequirement GetGroupRequirement(int group)
		{
			if (arsenalGroupsOpenRequirements == null)
			{
				FillArsenalGroupRequirements ();
			}
			ArsenalGroupRequirement result;
			arsenalGroupsOpenRequirements.TryGetValue (group, out result);
			return result;
		}

		/// <summary>
		/// Builds one entry per bundle tied to the arsenal group item. A later bundle that resolves
		/// to the same key updates the existing entry instead of adding a second one.
		/// </summary>
		void FillArsenalGroupRequirements()
		{
			// firstly, we get a collection of Bundle-Bundle Requirements of arsenal group increase bundle
			foreach (BundleContent bundle in ItemsManager.Instance.GetBundleContentByItemId(ItemsManager.Instance.ArsenalGroupId))
			{
				 // secondly, we get the next arsenal group value, required item (upgrade points), corresponding price and amount of that price
					List<PriceContent> arsenalUpgradePriceContents = ItemsManager.Instance.GetPriceContentByBundleId (bundle.bundle); // upgrade price

				// we are searching for arsenal group and acsenal upgrade requirements amount and price id
				int nextArsenalGroup = 0;
				// These stay at zero when a bundle has no matching requirement, so such a bundle
				// is filed under key 0.
				int upgradesAmount = 0;
				ulong arsenalGroupUpgradePriceId = 0;
				foreach(BundleRequirement breq in ItemsManager.Instance.GetBundleRequirementsByBundle(bundle.bundle))
				{
					if (breq.item == ItemsManager.Instance.ArsenalGroupId) // arsenal group
					{
						// A requirement of owning arsenal group N means the bundle raises the user
						// to N+1. For example, an amount of 2 gives key 3.
						nextArsenalGroup = breq.amount + 1;
					}
					else if (breq.item == ItemsManager.Instance.UpgradePointsId) // upgrade points 
					{
						upgradesAmount = breq.amount;
						// here we can not directly extract price id
						arsenalGroupUpgradePriceId = LobbyNet.instance.Items.price.First(price => price.bundle == bundle.bundle);
					}
				}

				if (arsenalGroupsOpenRequirements == null)
				{
					arsenalGroupsOpenRequirements = new Dictionary<int, ArsenalGroupRequirement>();
				}
				// The entry is created even if no price data follows, so GetGroupRequirement can
				// return an object whose fields are all zero.
				if (!arsenalGroupsOpenRequirements.ContainsKey(nextArsenalGroup))
				{
					arsenalGroupsOpenRequirements.Add(nextArsenalGroup, new ArsenalGroupRequirement());
				}
				// Values taken from the requirements are written first; a price priced in upgrade
				// points below overwrites them.
				if (upgradesAmount != 0)
				{
					arsenalGroupsOpenRequirements[nextArsenalGroup].upgradePoints = upgradesAmount;
					arsenalGroupsOpenRequirements[nextArsenalGroup].priceId = arsenalGroupUpgradePriceId;
				}
				// Upgrade point prices fill the normal price, while hard currency prices fill the
				// forced purchase fields.
				foreach (PriceContent uEl in arsenalUpgradePriceContents) // here we extract arsenalGroup requirements
				{
					if (uEl.currency == ItemsManager.Instance.UpgradePointsId)
					{
						arsenalGroupsOpenRequirements[nextArsenalGroup].upgradePoints = uEl.amount;
						arsenalGroupsOpenRequirements[nextArsenalGroup].priceId = uEl.price;
					}
					else if (uEl.currency == ItemsManager.Instance.HardCurrencyId)
					{
						arsenalGroupsOpenRequirements[nextArsenalGroup].currencyAmount = uEl.amount;
						arsenalGroupsOpenRequirements[nextArsenalGroup].forciblyPurchaisePriceId = uEl.price;
					}
				}
			}
			// The dictionary is still null only when ItemsManager returned no bundles at all.
			// Throwing here keeps GetGroupRequirement from reading a null table.
			if (arsenalGroupsOpenRequirements == null)
			{
				ClientMonitor.instance.Log.Error(LogTag.APPLICATION_ERROR_CLIENT, "Arsenal group requirements wasn't filled, check bundles for arsenal group ugrade");
				throw new Exception("Arsenal group requirements wasn't filled, check bundles for arsenal group ugrade");
			}
		}
	}

	/// <summary>
	/// Plain record of what opening one arsenal group costs; fields keep their zero default when no
	/// source supplies them.
	/// </summary>
	public class ArsenalGroupRequirement
	{
		public int upgradePoints;
		public int currencyAmount;
		public ulong priceId;
		public ulong forciblyPurchaisePriceId;
	}
}
