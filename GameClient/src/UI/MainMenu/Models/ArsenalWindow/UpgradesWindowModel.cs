using Common;
using GameClient.Network;

namespace GameClient.UI.MainMenu.Models.ArsenalWindow
{
	/// <summary>
	/// Defines information about upgrades for concrete weapon.
	/// </summary>
	public class UpgradesWindowModel
	{
		/// <summary>
		/// Possession whose upgrades the window is showing.
		/// </summary>
		public EquipItemPossession CurrentItem;


	}
}
