/*
 * Wraps one category filter button in the arsenal menu. It loads the inactive and active icons for
 * its category. A click switches the view to its active state and passes the category to every
 * registered observer. Each state's visibility is driven by concealers built for the IconActive
 * and IconNotActive children. The view also exposes sibling order, reparenting and delayed
 * destruction of its game object.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace GameClient.UI.MainMenu.Views.Arsenal
{
	public class CategoryFilterButtonView : ActivityStatesObject, IObservable<ICategoryFilterObserver>, IHierarchicalObject
	{
		public CategoryFilterButtonView(Transform transform, ItemCategory category) : base(transform)
		{
			this.transform = transform;
      var icon0 = transform.FindChildComponent<Image>("IconNotActive");
      var icon1 = transform.FindChildComponent<Image>("IconActive");

			// Both sprites come from the same category lookup, and the second argument picks the
			// active variant; SetNativeSize then resizes each image to its sprite.
			icon0.sprite = MainMenuApplication.Instance.CommonFunctions.GetItemCategoryImage(category, false);
			icon1.sprite = MainMenuApplication.Instance.CommonFunctions.GetItemCategoryImage(category, true);
      icon0.SetNativeSize();
      icon1.SetNativeSize();

			var button = transform.FindChildComponent<Button>("Button");
			// The handler captures the constructor's category, so every click reports that same
			// category. The observer list is read at click time, so observers added after
			// construction are included.
			button.onClick.AddListener(() =>
			{
        SetState((int)ActivityState.Active);
				for (int i = 0; i < observers.Count; i++)
				{
					observers[i].SelectCategory(category);
				}
			});
		}

		public void SetSiblingIndex(int index)
		{
			transform.SetSiblingIndex(index);
		}

		public int GetSiblingIndex()
		{
			return transform.GetSiblingIndex();
		}

		/// <summary>
		/// Passing false keeps the local position, rotation and scale, so the button is laid out
		/// relative to its new parent.
		/// </summary>
		public void SetParent(Transform parent)
		{
			this.transform.SetParent(parent, false);
		}

		public void AddObserver(ICategoryFilterObserver observer)
		{
			// Duplicates are ignored, so one click reaches each observer at most once.
			if (observers.Contains(observer))
				return;

			observers.Add(observer);
	} 

		public void RemoveObserver(ICategoryFilterObserver observer)
		{
			observers.Remove(observer);
		} 
 
		protected override void InitActiveObjectsConcealers(Transform transform)
		{
			var icon = transform.FindChildComponent<Image>("IconActive");
			this.activeObjectsConcealers = new IObjectConcealer[]
			{
				new SimpleObjectConcealer(transform.Find("IconActive").gameObject )
			};
		}

		protected override void InitNotActiveObjectsConcealers(Transform transform)
		{
			this.notActiveObjectsConcealers = new IObjectConcealer[]
			{
				new SimpleObjectConcealer(transform.Find("IconNotActive").gameObject)
			};
		}

		private Transform transform;
		List<ICategoryFilterObserver> observers = new List<ICategoryFilterObserver>();

		/// <summary>
		/// The time is a delay in seconds; with the default of 0 the object is destroyed at the end
		/// of the current frame.
		/// </summary>
		public void Destroy(float time = 0)
		{
			GameObject.Destroy(transform.gameObject, time);
		}
	}
}
