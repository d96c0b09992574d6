/*
 * Describes an equippable item for the menu, with per-level stats and recipes. Several values are
 * fetched the first time they are read and then cached: the upgrade recipes from ItemsManager, the
 * repair cost from the lobby item table, and two damage-reduction percentages from the lobby card
 * tables that all instances share. The constructor derives ResourceType from the slot. Items
 * compare and test equal by Id alone.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Linq;
using GameClient.Resources;
using Common;
using ES;
using GameClient.Network;
using GameClient.UI.MainMenu;

namespace GameClient.UI.MainMenu
{
	public class EquipItemInfo : BaseItemInfo, IComparable<EquipItemInfo>, IEquatable<EquipItemInfo>
	{
        private static int wornDamageReduce;
        private static int brokenDamageReduce;
        public static int WornDamageReduce
        {
            get
            {
                // The percentage comes from the modifier of the card named "weapon_worn": a
                // modifier value of 0.75 gives (1 − 0.75) × 100 = 25. While the cached value is
                // still 0, each read repeats the lookup.
                if (wornDamageReduce == 0)
                {
                    ulong wornCardId = GameClient.Network.LobbyNet.instance.Cards.card.First(card => card.name == "weapon_worn");
                    ModifierValue modifier = new ModifierValue();
                    if (GameClient.Network.LobbyNet.instance.Cards.modifierValue.TryCopyFirst(card => card.card == wornCardId, out modifier))
                    {
                        wornDamageReduce = (int)((1.0f - modifier.value) * 100.0f);
                    }
                }
                return wornDamageReduce;

            }
        }
        public static int BrokenDamageReduce
        {
            get
            {
                // Works the same way as WornDamageReduce, but uses the card named "weapon_broken".
                if (brokenDamageReduce == 0)
                {
                    ulong brokenCardId = GameClient.Network.LobbyNet.instance.Cards.card.First(card => card.name == "weapon_broken");
                    ModifierValue modifier = new ModifierValue();
                    if (GameClient.Network.LobbyNet.instance.Cards.modifierValue.TryCopyFirst(card => card.card == brokenCardId, out modifier))
                    {
                        brokenDamageReduce = (int)((1.0f - modifier.value) * 100.0f);
                    }
                }
                return brokenDamageReduce;
            }
        }

		public Dictionary<int, EquipItemStats> Stats = new Dictionary<int, EquipItemStats>();

		private int repairCost;
		private Dictionary<int, Recipe> upgradeRecipes;
		public Dictionary<int, Recipe> UpgradeRecipes
		{
			get
			{
				if (upgradeRecipes == null)
					upgradeRecipes = ItemsManager.Instance.GetUpgradeRecipes(Id);
				return upgradeRecipes;
			}
			private set
			{
				upgradeRecipes = value;
			}
		}

		public Recipe CraftRecipe { get; set; }
		public int LevelRequirement { get; protected set; }
		public int LevelsAmount { get
			{
				// The base level plus one level per upgrade recipe, so three upgrade recipes give
				// 4 levels.
				return UpgradeRecipes.Count + 1;
			}}
		public int ArsenalGroup { get
			{
				// Requires CraftRecipe to be set before it is read.
				return CraftRecipe.ArsenalCategory;
			}}
		public int RepairCost
		{
			get
			{
				// A cost of 0 means the lookup has not run yet, and an item with no repair entry
				// gets 1. The setter turns negative values into 0, so an explicit 0 is replaced by
				// a new lookup on the next read.
				if (repairCost == 0)
				{
					RepairItem repairItem = new RepairItem();
					if (LobbyNet.instance.Items.repairItem.TryGetCopy(Id, out repairItem))
					{
						repairCost = repairItem.repairCost;
					}
					else
						repairCost = 1;

				}

				return repairCost;
			}
			set
			{
				if (value < 0)
					value = 0;
				this.repairCost = value;
			}
		}
      
		public EquipItemInfo(EquipItemInfo item) : base(item)
		{
			Stats = item.Stats;
			// Reading item.UpgradeRecipes here starts its lazy load. The copy shares the same
			// Stats and recipe dictionary objects as the source item.
			UpgradeRecipes = item.UpgradeRecipes;
			CraftRecipe = item.CraftRecipe;
			LevelRequirement = item.LevelRequirement;
		}

        public EquipItemInfo(ulong id, string itemName, EquipmentSlot slotMask, int levelRequirement) : base(id, itemName, slotMask, ResourceType.Armor, ItemCategory.Armor)
		{
			LevelRequirement = levelRequirement;

			// The base constructor sets ResourceType to Armor, and this switch replaces it. Both
			// weapon slots map to Weapon, the four consumable slots to Consumables, None to
			// General, and any other slot to Clothes.
			switch (Slot)
			{
				case EquipmentSlot.PrimaryWeapon:
					ResourceType = ResourceType.Weapon;
					break;
				case EquipmentSlot.SecondaryWeapon:
					ResourceType = ResourceType.Weapon;
					break;
				case EquipmentSlot.Consumable1:
				case EquipmentSlot.Consumable2:
				case EquipmentSlot.Consumable3:
				case EquipmentSlot.Consumable4:
					ResourceType = ResourceType.Consumables;
					break;
				case EquipmentSlot.None:
					ResourceType = ResourceType.General;
					break;
				default:
					ResourceType = ResourceType.Clothes;
					break;
			}
		}

		public int CompareTo(EquipItemInfo item)
		{
			if (item == null)
				return 1;
			return this.Id.CompareTo(item.Id);
		}

		public virtual bool Equals(EquipItemInfo other)
		{
			return other.Id == this.Id;
		}
	}
}
