/*
 * Drives the pop-up panel that shows one equipment item's localized name, level, description and
 * stat lines. Show picks the stats entry for the item's level and fills the fixed set of stat
 * rows, skipping zero stats and hiding unused rows, then plays the show animation. A pointer-down
 * on the panel calls Hide. The isVisible flag, seeded from the CanvasGroup alpha, keeps Hide from
 * replaying its animation when the panel is already hidden.
 */
using UnityEngine;
using UnityEngine.UI;
using Common;


namespace GameClient.UI.MainMenu.Views.Arsenal
{
	public class DetailedItemStatsView
	{
		public DetailedItemStatsView(Transform transform)
		{
			nameLabel = transform.FindChildComponent<Text>("Background/ItemName");
			levelLabel = transform.FindChildComponent<Text>("Background/ItemLevel");
			descriptionLabel = transform.FindChildComponent<Text>("Background/Description");
			animation = transform.GetComponent<Animation>();
			var hider = transform.GetComponent<SelectableItemHandler>();
			hider.OnPointerDownCallback = Hide;

			isVisible = transform.GetComponent<CanvasGroup>().alpha != 0;
			
			var lines = transform.Find("Background/Lines");
			statsLines = new StatsLine[lines.childCount];
			for(int i = 0; i < statsLines.Length; i++)
			{
				statsLines[i] = new StatsLine(lines.GetChild(i));
			}

			// The pattern is localized once here and reused by SetLevelLabel through
			// string.Format, with the level number as its only argument.
			currentLevelPatternLocalized = LocalizationManager.instance.GetLocalizedValue("CurrentLevelX");
		}
		
		public void Show(EquipItemInfo item)
		{
			isVisible = true;
			// Unowned items are shown at level 1; owned possessions use their own level, which
			// also indexes the stats table. Level 0 has the level 1 stats, and a level with no
			// stats entry shows none.
			int level = this.GetItemLevel(item);
			SetName(item.Name);
			SetLevelLabel(level);
			SetDescription(item.Name);
			EquipItemStats stats;
			item.Stats.TryGetValue(System.Math.Max(level, 1), out stats);
			SetStats(item.Slot, stats);
			animation.PlayQueued(CommonAnimations.ShowCanvasGroupScale.ToString(), QueueMode.PlayNow);
		}

		public void Hide()
		{
			if(! isVisible) return;
			isVisible = false;
			animation.PlayQueued(CommonAnimations.HideCanvasGroupScale.ToString(), QueueMode.PlayNow);
		}

		private void SetName(string name)
		{
			nameLabel.text = LocalizationManager.instance.GetLocalizedValue(name);
		}

		private void SetLevelLabel(int level)
		{
			levelLabel.text = string.Format(currentLevelPatternLocalized, level.ToString());
		}

		/// <summary>
		/// Sets the stats.
		/// </summary>
		/// <param name="stats">Stats.</param>
		private void SetStats(EquipmentSlot slot, EquipItemStats stats)
		{
			// Non-zero stats are packed into the rows in order, while j keeps each stat's own
			// index for labels and icons. Example: stats 0, 5, 0, 7 with three rows put index 1 on
			// row 0 and index 3 on row 1, and hide row 2. Non-zero stats beyond the row count are
			// dropped.
			int i = 0; //statLine index to write
			for(byte j = 0; j < stats.Length; j++)
			{
				if(i >= statsLines.Length)
					break;
				
				if(stats[j].stat == 0)
					continue;

				statsLines[i++].Show(slot, j, stats[j]);
			}

			for(; i < statsLines.Length;)
			{
				statsLines[i++].Hide();
			}
		}

		private void SetDescription(string itemName)
		{
			// The description key is the item name with a Description suffix, looked up in the
			// same localization table as the name.
			descriptionLabel.text = LocalizationManager.instance.GetLocalizedValue(itemName + "Description");
		}

		private int GetItemLevel(EquipItemInfo item)
		{
			var possession = item as EquipItemPossession;
			if(possession != null)
				return possession.Level;

			return 1;
		}

		Text nameLabel;
		Text levelLabel;
		Text descriptionLabel;
		StatsLine[] statsLines;
		string currentLevelPatternLocalized;
		new Animation animation;
		bool isVisible;

		private sealed class StatsLine : StatsLineBase
		{
			public StatsLine(Transform transform) : base(transform)
			{
				this.unitNameLabel = transform.FindChildComponent<Text>("Points");
				ratingProgressbar = new TiledImageProgressbar(transform.FindChildComponent<Image>("Rating"));
			}

			public override void Show(EquipmentSlot slot, int statIndex, EquipItemDisplayStat stat)
			{
				base.Show(slot, statIndex, stat);
				this.SetUnitLabel(slot, statIndex);

				// The rating bar is set after the base class has shown the row and filled its
				// name, icon and value.
				ratingProgressbar.Set(stat.statRating);
			}

			private void SetUnitLabel(EquipmentSlot slot, int statIndex)
			{
				// The unit key joins the stat index and the slot name with a Unit suffix, for
				// example characteristic2WeaponUnit for index 2 of the Weapon slot. This matches
				// the name key the base class uses.
				string text = LocalizationManager.instance.GetLocalizedValue($"characteristic{statIndex}{slot}Unit");
				unitNameLabel.text = text;
			}

			Text unitNameLabel;
			TiledImageProgressbar ratingProgressbar;
		}
	}
}
