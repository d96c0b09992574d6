/*
 * An item that a chest may contain, made of a copied item description and an amount range from
 * MinAmount to MaxAmount. Two entries are equal when their Ids match, whatever their amounts.
 */
using GameClient.Resources;
using GameClient.UI.MainMenu;
using Common;
using System;

namespace GameClient.UI.MainMenu
{
	public class RandomItemPossession : BaseItemInfo, IEquatable<RandomItemPossession>
	{
		public uint MinAmount { get; set; }
		public uint MaxAmount { get; set; }

        public RandomItemPossession(BaseItemInfo item, uint minAmount, uint maxAmount) : base(item)
        {
            this.MinAmount = minAmount;
            this.MaxAmount = maxAmount;
        }

		public bool Equals(RandomItemPossession otherItem)
		{
			if (Id == otherItem.Id)
				return true;

			return false;
		}
	}
}
