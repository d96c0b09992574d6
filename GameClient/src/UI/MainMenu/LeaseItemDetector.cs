
/*
 * Finds a lease item by id in the arsenal lease list and, only if it exists, the player's
 * possession of it. Each Detect call overwrites both properties, and the possession is null when
 * the item is unknown.
 */
namespace GameClient.UI.MainMenu
{
	public class LeaseItemDetector
	{
		public LeaseEquipItemInfo ItemInfo { get; private set; }
		public LeaseEquipItemPossession ItemPossession { get; private set; }

		public void Detect(ulong itemId)
		{
			ItemInfo = MainMenuApplication.Instance.Model.ArsenalPanelModel.LeaseItemsListModel.TryFindItem(itemId);
			if (ItemInfo != null)
			{
				ItemPossession = MainMenuApplication.Instance.Model.ArsenalPanelModel.LeaseItemsListModel
					.FindItemInPossessed(itemId);
			}
			else
			{
				ItemPossession = null;
			}
		}
	}
}
