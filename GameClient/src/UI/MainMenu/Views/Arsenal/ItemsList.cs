/*
 * Keeps a list of arsenal item views in step with the selected category. Each category change
 * builds the item set, reuses, destroys or adds views to match it, and then selects an item
 * according to Mode. Selecting an item marks only the views with the same Id active and passes the
 * item on to this list's observers. The first view is instantiated from a prefab and later ones
 * are cloned from it, and every view has this list registered as its observer.
 */
using GameClient.Network;
using Common.Debug;
using System.Collections.Generic;
using UnityEngine;

namespace GameClient.UI.MainMenu.Views.Arsenal
{
	public class ItemsList : Observable<IArsenalItemObjectObserver>, IArsenalItemObjectObserver, ICategoryFilterObserver
	{
		public ItemsList(Transform contentParent)
		{
			// Without a parent, the constructor stops before the prefab is loaded.
			if(contentParent == null)
			{
				Debug.LogWarning("Content parent can not be null!");
				return;
			}
			this.arsenalItemObjectPrefab = UnityEngine.Resources.Load<Transform>("Prefabs/UI/MainMenu/ArsenalItemObject");
			this.transform = contentParent;
		}

		public ItemsListMode Mode { get; set; }
		public EquipItemInfo CustomItemToChoose { get; set; }
		
		/// <summary>
		/// Selects the item.
		/// </summary>
		/// <param name="item">Selected item.</param>
		public void SelectItem(EquipItemInfo item)
		{
			if(item == null)
			{
				Debug.LogWarning("selected item can not be null!");
				return;
			}

			// Views are matched by Id, not by reference, and observers are notified even when no
			// view carries that Id.
			for(int i = 0; i < this.objects.Count; i++)
			{
				if(this.objects[i].CurrentItem.Id == item.Id)
				{
					this.objects[i].SetState((int)ActivityState.Active);
					continue;
				}
				else
				{
					this.objects[i].SetState((int)ActivityState.NotActive);
				}
			}
			
			NotifyObservers(item);
		}

		public void SelectCategory(ItemCategory category)
		{
			var items = GetItemsByCategory(category);

			this.FillList(items);

			// Any other Mode value leaves the refilled list without a selection.
			switch(this.Mode)
			{
			case ItemsListMode.SelectFirst:
				SelectFirst();
				break;
			case ItemsListMode.SelectEquipped:
				SelectEquipped();
				break;
			case ItemsListMode.SelectCustom:
				SelectCustom();
				break;
			}
		}

		public void Update(EquipItemInfo changedItem = null)
		{
			if(changedItem == null)
			{
				this.UpdateAll();
				return;
			}

			// Views currently in the equipped state are refreshed with their own item, and the
			// view whose Id matches changedItem takes the new data. A view that is both gets both
			// calls.
			for(int i = 0; i < objects.Count; i++)
			{
			  if(objects[i].GetViewState() == (int)ArsenalItemStates.Equipped)
					objects[i].Update(objects[i].CurrentItem);

				if(objects[i].CurrentItem.Id == changedItem.Id)
					objects[i].Update(changedItem);
			}
		}

		private void UpdateAll()
		{
			for(int i = 0; i < objects.Count; i++)
			{
				objects[i].Update(objects[i].CurrentItem);
			}
		}

		private void NotifyObservers(EquipItemInfo selectedItem)
		{
			for(int i = 0; i < observers.Count; i++)
			{
				observers[i].SelectItem(selectedItem);
			}
		}

		/// <summary>
		/// Gets items by caterogy from lobby net.
		/// </summary>
		/// <returns>The items by category.</returns>
		/// <param name="category">Category.</param>
		private EquipItemInfo[] GetItemsByCategory(ItemCategory category)
		{
			var filteredList = new List<EquipItemInfo>();
			// Owned possessions come first and each group is sorted separately, so owned items
			// always precede catalog items. An item matches when its category holds all bits of
			// the requested category.
			var possessedItems = LobbyNet.instance.CurrentProfile.EquipItemPossessions.FindAll(item => (item.ItemCategory & category) == category);
			this.SortList<EquipItemPossession>(possessedItems);
			filteredList = possessedItems.ConvertAll<EquipItemInfo>(item => item);

			// Catalog items for which Contains finds a match in the owned list are left out, so
			// they are not listed a second time.
			var notPossessedItems = ItemsManager.Instance.EquipItems.FindAll(item => ((item.ItemCategory & category) == category) && !filteredList.Contains(item));
			this.SortList<EquipItemInfo>(notPossessedItems);

			filteredList.AddRange(notPossessedItems);

			return filteredList.ToArray();
		}

		private ArsenalItemObject CreateNewObject()
		{
			if(objects.Count ==  0)
			{
				objects.Add(new ArsenalItemObject(GameObject.Instantiate(this.arsenalItemObjectPrefab)));

			}
			else
			{
				objects.Add(objects[0].Clone());
			}
			objects[objects.Count-1].SetParent(this.transform);
			objects[objects.Count-1].AddObserver(this);
			return objects[objects.Count-1];
		}

		private void FillList(EquipItemInfo[] newItems)
		{
			//Update objects with new data
			int i = 0;    		
			// Example: with five views and three items, views 0 to 2 are updated and views 3 and 4
			// are destroyed. With two views and four items, views 0 and 1 are updated and two new
			// ones are created. RemoveAt keeps i in place, so the middle loop ends once the count
			// drops to i.
			for(; i < newItems.Length; i++)
			{
				if(i >= this.objects.Count)
					break;
				objects[i].Update(newItems[i]);
			}
			//Remove objects in excess
			for(; i < objects.Count;)
			{
				objects[i].Destroy();
				objects.RemoveAt(i);
			}
			//Create and add new objects for items
			for(; i < newItems.Length; i++)
			{
				this.CreateNewObject().Update(newItems[i]);
			}

		}

		private void SortList<T>(List<T> items) where T : EquipItemInfo
		{
			// Items are ordered by ArsenalGroup, then LevelRequirement, then the craft recipe's
			// soft currency cost, then Name. Each key is consulted only when all earlier keys are
			// equal.
			items.Sort((item1, item2) =>
				{
					int result = 0;
					result = item1.ArsenalGroup.CompareTo(item2.ArsenalGroup);
					if(result == 0)
					{
						result = item1.LevelRequirement.CompareTo(item2.LevelRequirement);
					}
					
					if(result == 0)
					{
						result = item1.CraftRecipe.SoftCurrency.CompareTo(item2.CraftRecipe.SoftCurrency);
					}
					
					if(result == 0)
					{
						result = item1.Name.CompareTo(item2.Name);
					}
					return result;
				});
		}

		/// <summary>
		/// Selects first object in list. Used when changing category.
		/// </summary>
		void SelectFirst()
		{
			if(this.objects.Count == 0)
			{
				ClientMonitor.logger.Trace(LogTag.Client, "Nothing to select!");
				return;
			}
			SelectItem(this.objects[0].CurrentItem);
		}

		void SelectEquipped()
		{
			for(int i = 0; i < this.objects.Count; i++)
			{
				// The first view in list order that is in the equipped state wins. With none, the
				// first view is selected instead, and an empty list selects nothing.
				if(this.objects[i].GetViewState() == (int)ArsenalItemStates.Equipped)
				{
					SelectItem(this.objects[i].CurrentItem);
					return;
				}
			}
			ClientMonitor.logger.Trace(LogTag.Client, "There are not equipped items in the list! Try select first");
			SelectFirst();
		}

		void SelectCustom()
		{
			// When the item is unset, SelectItem receives null, logs its own warning and returns
			// without touching views or observers.
			if(CustomItemToChoose == null)
				Debug.LogWarning("CustomItemToChoose == null! Set it!");
			SelectItem(CustomItemToChoose);
		}

		List<ArsenalItemObject> objects = new List<ArsenalItemObject>();
		Transform transform;
		CategoryFiltersController filter;
		Transform arsenalItemObjectPrefab;
	}
}
