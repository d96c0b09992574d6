/*
 * Builds and coordinates a row of category filter buttons. The main category reuses the given
 * prefab object, and any number of subcategories are cloned from it. The controller observes every
 * button it creates. When a category is chosen, it updates each button's active state, rewrites an
 * optional breadcrumb label and forwards the choice to its own observers. The label's path is
 * built from whatever main category was last set.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

namespace GameClient.UI.MainMenu.Views.Arsenal
{
	public class CategoryFiltersController : Observable<ICategoryFilterObserver>, ICategoryFilterObserver
	{
		public CategoryFiltersController(Transform controllerTransform, Transform filterPrefab)
		{
			this.prefab = filterPrefab;
			this.decorTransform = controllerTransform.Find("Decor");
			this.controllerTransform = controllerTransform;
		}

		public void SetMainCategory(ItemCategory category)
		{
			this.mainCategory = category;
			this.prefab.name = category.ToString();
			// The prefab transform itself becomes the main button, so later subcategory clones
			// copy its current state before their own view renames them and replaces their icons.
			// Indexer assignment replaces any earlier entry for the same category instead of
			// throwing.
			categories[category] = new CategoryFilterButtonView(prefab, category);
			categories[category].AddObserver(this);
		}

		public void AddSubCategories(params ItemCategory[] categories)
		{
			for(int i = 0; i < categories.Length; i++)
			{
				AddCategory(categories[i]);
			}
		}

		public virtual void SelectCategory(ItemCategory category)
		{
			foreach(var c in categories)
			{
				// A button counts as selected when all bits of its key lie inside the chosen
				// category, so a combined category can activate several buttons. For each such
				// button the label is rewritten and the observers are called.
				if((category & c.Key) != c.Key)
				{
					c.Value.SetState((int)ActivityState.NotActive);
					continue;
				}

				c.Value.SetState((int)ActivityState.Active);
				this.SetNavigationLabel(category);

				for(int i = 0; i < observers.Count; i++)
				{
					observers[i].SelectCategory(category);
				}
			}
		}

		public void SetNavigationLabel(Text label)
		{
			this.navigationLabel = label;
		}

		private void AddCategory(ItemCategory category)
		{
			var c = GameObject.Instantiate(prefab);
			c.name = category.ToString();
			c.transform.SetParent(this.controllerTransform, false);
			categories[category] = new CategoryFilterButtonView(c, category);
			categories[category].AddObserver(this);
		}

		private void SetNavigationLabel(ItemCategory category)
		{
			if(this.navigationLabel == null)
				return;

			string text = LocalizationManager.instance.GetLocalizedValue("Armory");
			// Each part is the localized value of an enum name. Example: with main category M,
			// selecting M gives Armory/M with M in white. Selecting a subcategory S gives
			// Armory/M/S with only S in white.
			if(category == this.mainCategory)
				text = string.Format("{0}/<color=white>{1}</color>", text, LocalizationManager.instance.GetLocalizedValue(this.mainCategory.ToString()));
			if(category != this.mainCategory)
				text = string.Format("{0}/{1}/<color=white>{2}</color>", text, LocalizationManager.instance.GetLocalizedValue(this.mainCategory.ToString()), LocalizationManager.instance.GetLocalizedValue(category.ToString()));

			this.navigationLabel.text = text;
		}

		private Text navigationLabel;

		Transform controllerTransform;
		private Transform decorTransform;
		Transform prefab;
		ItemCategory mainCategory;
		Dictionary<ItemCategory, CategoryFilterButtonView> categories = new Dictionary<ItemCategory, CategoryFilterButtonView>();
	}
}
