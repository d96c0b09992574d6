using Common;
using GameClient.Network;

namespace GameClient.UI.MainMenu.Models.ArsenalWindow
{
	/// <summary>
	/// Defines information about market weaponry and upgrades in Arsenal Panel.
	/// </summary>
	public sealed class WeaponListModel
	{
		/// <summary>
		/// Read straight from the live profile on every access; there is no cached copy.
		/// </summary>
		public EquipItemPossession EquippedWeapon
		{
			get
			{
				return LobbyNet.instance.CurrentProfile.CurrentLoadout.Content[EquipmentSlot.Weapon];
			}
		}		
	}
}
