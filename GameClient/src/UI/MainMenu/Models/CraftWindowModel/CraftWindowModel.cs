/*
 * Simple state holders for the craft window. The craft panel owns an available-items model and a
 * chosen-item panel model, and the chosen-item panel owns the recipe selection. Refreshing the
 * panel passes the request on to the available-items model.
 */
using System.Collections.Generic;
using UnityEngine;
using Common;
using Common.Debug;

namespace GameClient.UI.MainMenu.Models.CraftWindowModel
{
	public class AvailableItemsModel
	{
		public List<EquipItemPossession> AvailableItems = new List<EquipItemPossession>();
		
		public void GetAvailableItems()
		{
			
		}	
	}
	
	public class ChoosedItemPanelModel
	{
		public EquipItemPossession ChoosedItem;
		public RecipesModel RecipesModel = new RecipesModel();
		/// <summary>
		/// Starts false, so a new chosen-item panel begins closed.
		/// </summary>
		public bool isOpened = false;
	}
	
	public class RecipesModel
	{
		public Recipe ChosedRecipe;
	}
	
	public class CraftPanelModel
	{
		public AvailableItemsModel AvailableItemsModel = new AvailableItemsModel();
		public ChoosedItemPanelModel ChoosedItemPanelModel = new ChoosedItemPanelModel();
		public void RefreshUserInfo()
		{
			AvailableItemsModel.GetAvailableItems();
		}
	}
}
