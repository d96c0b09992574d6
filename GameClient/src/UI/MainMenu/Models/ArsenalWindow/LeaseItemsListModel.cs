/*
 * Tracks lease items: the catalog of lease items and which of them the user currently holds with
 * time left. A System.Timers.Timer is armed to fire just after the nearest lease expires. The
 * first read of AllItems builds the catalog, computes the held items and hooks up the timer. Each
 * tick recomputes the held items and raises onItemLeaseDurationOver for the item that ran out.
 * Timer ticks run off the caller's thread, so shared state is guarded by syncRoot. Monitor locks
 * are reentrant, which lets these methods call each other while holding the lock.
 */
using Common;
using System.Collections.Generic;
using System.Linq;
using System;
using System.Timers;
using GameClient.Network;
using Common.Debug;

namespace GameClient.UI.MainMenu.Models.ArsenalWindow
{
	/// <summary>
	/// Defines information about lease items.
	/// </summary>
	public sealed class LeaseItemsListModel
	{
		private Timer timer = new Timer();
		private bool leaseItemsInited = false;
		private List<LeaseEquipItemInfo> allItems = new List<LeaseEquipItemInfo>();
		private List<LeaseEquipItemPossession> possessedItems;
		/// <summary>
		/// Id of the held item whose lease ends soonest; overwritten by every UpdatePossessedItems
		/// call.
		/// </summary>
		private ulong itemWithMinLeaseDurationId;
		private readonly object syncRoot = new object();

		/// <summary>
		/// Raised from the timer's thread, not the thread that read AllItems.
		/// </summary>
		public Action<ulong> onItemLeaseDurationOver;

		public LeaseEquipItemInfo[] AllItems
		{
			get
			{
				lock (syncRoot)
				{
				if(!leaseItemsInited)
				{
					// Set before UpdatePossessedItems runs because that method reads AllItems
					// again; without the flag the catalog would be built twice.
					leaseItemsInited = true;

					foreach (var item in ItemsManager.Instance.EquipItems) {
						if (item is LeaseEquipItemInfo)
						{
							allItems.Add(item as LeaseEquipItemInfo);
						}
					}
					// This level order is replaced by Id order as soon as UpdatePossessedItems
					// runs.
					allItems.Sort (
						delegate (LeaseEquipItemInfo item1, LeaseEquipItemInfo item2) {
							return item1.LevelRequirement.CompareTo (item2.LevelRequirement);
						}
					);
					possessedItems = new List<LeaseEquipItemPossession>();
					UpdatePossessedItems();
					timer.Elapsed += ( delegate(object source, ElapsedEventArgs args){
						ulong expiredId;
						bool expired;
						lock (syncRoot)
						{
							// The Id is captured before the update, because the update overwrites
							// it with the next soonest item.
							expiredId = itemWithMinLeaseDurationId;
							UpdatePossessedItems();
							expired = FindItemInPossessed(expiredId) == null;
						}
						// The event fires only if the item is really gone. A lease renewed in the
						// meantime suppresses it.
						if(onItemLeaseDurationOver != null && expired)
						{
							onItemLeaseDurationOver.Invoke(expiredId);
						}
					});
					ClientMonitor.logger.Log(LogTag.APPLICATION_ERROR_CLIENT, "Lease items inited");
				}
				return allItems.ToArray();
				}
			}
		}
		
		public LeaseEquipItemPossession FindItemInPossessed(ulong itemId)
		{
			lock (syncRoot)
			{
				return ItemsManager.Instance.SearchItemInCollection<LeaseEquipItemPossession>(itemId, possessedItems);
			}
		}
		
		public LeaseEquipItemInfo TryFindItem(ulong itemId)
		{
			return ItemsManager.Instance.SearchItemInCollection<LeaseEquipItemInfo>(itemId, AllItems);
		}

		/// <summary>
		/// Returns false only when the equipped weapon is a lease item that is no longer held;
		/// non-lease weapons always pass.
		/// </summary>
		public bool GetIsItAllowedToGoIntoBattle()
		{
			EquipItemPossession equippedWeapon = MainMenuApplication.Instance.Model.ArsenalPanelModel.WeaponsListModel.EquippedWeapon;
			var itemInfo = ItemsManager.Instance.SearchItemInCollection<LeaseEquipItemInfo>(equippedWeapon.Id, AllItems);
			
			if(itemInfo != null && FindItemInPossessed(itemInfo.Id) == null)
			{
				return false;
			}
			return true;
		}

		public void RefreshUserInfo()
		{
			UpdatePossessedItems();
		}

		private void UpdatePossessedItems()
		{
			lock (syncRoot)
			{
			Possession possession = new Possession();
			// Zero means no held item has been seen yet, which the comparison below uses as its
			// starting case.
			double minTimeDiff = 0;
			possessedItems.Clear();
			// Stopped first so a tick cannot fire while the list is being rebuilt; it is restarted
			// only if something is still held.
			timer.Stop();

			allItems.Sort(
				delegate (LeaseEquipItemInfo item1, LeaseEquipItemInfo item2) {
					return item1.Id.CompareTo (item2.Id);
				}
			);
			for (int i = 0; i < AllItems.Length; i++)
			{
				if (LobbyNet.instance.Users.possession.TryCopyFirst((item => item.item == allItems[i].Id), ref possession))
				{
					// Remaining time is measured against local time shifted by the client-server
					// offset. For example, an expiry at 12:00:10 with corrected now 12:00:00
					// leaves 10 s.
					TimeSpan timeDifference = possession.expireTime.Subtract(DateTime.Now.Subtract(MainMenuModel.ClientServerTimeDiff));
					if (timeDifference > TimeSpan.Zero)
					{
						// Added in the catalog's Id order, so possessedItems stays sorted by Id.
						possessedItems.Add(new LeaseEquipItemPossession(allItems[i]));
						if ((minTimeDiff > timeDifference.TotalMilliseconds) || (minTimeDiff == 0))
						{
							minTimeDiff = timeDifference.TotalMilliseconds;
							itemWithMinLeaseDurationId = possession.item;
						}
					}
				}
			}
			if (possessedItems.Count > 0)
			{
				// One millisecond is added so the tick lands just after expiry, and the value is
				// capped because Interval cannot exceed int.MaxValue. For example, 5000 ms left
				// gives an interval of 5001.
				timer.Interval = Math.Min(minTimeDiff + 1, int.MaxValue);
				timer.Start();
			}
			ClientMonitor.logger.Log(LogTag.APPLICATION_ERROR_CLIENT, "Possessed lease items count updated. Count: " + possessedItems.Count + ", next update after: " + minTimeDiff + " ms");			
			}
		}
	}
}
