/*
 * Routes an item's stats to one of two panels depending on its equipment slot. WeaponStatsView
 * shows fixed weapon figures with counting animations, and ClothesStatsView packs non-zero stats
 * into animated stat rows. StatsViewFacade hides whichever panel it doesn't use, and hides both
 * for a slot that is neither the weapon slot nor inside the clothes slot mask. Both panels track
 * their own visibility flags, so show and hide animations play only on a real change.
 */
using UnityEngine;
using UnityEngine.UI;
using Common;
using PlayerStats = Common.PlayerProgress.Stats;

namespace GameClient.UI.MainMenu.Views.Arsenal
{
	public sealed class ClothesStatsView
	{
		public ClothesStatsView(Transform transform)
		{
			// Each child of the given transform becomes one row, in child order.
			statsLines = new StatsLine[transform.childCount];
			for(int i = 0; i < transform.childCount; i++)
			{
				statsLines[i] = new StatsLine(transform.GetChild(i));
			}
		}

		public void Show(EquipItemStats stats, EquipmentSlot slot)
		{
			int i = 0;
			// Zero stats are skipped, rows fill in order, and the loop stops once every row is
			// used. Example: with two rows and stats 4, 0, 9, 3, the rows show indices 0 and 2,
			// and index 3 is not displayed.
			for(byte j = 0; j < stats.Length && i < statsLines.Length; j++)
			{
				if(stats[j].stat == 0)
					continue;
				
				statsLines[i++].Show(slot, j, stats[j]);
			}

			if(i < statsLines.Length)
			{
				for(int j = i; j < statsLines.Length; j++)
				{
					statsLines[j].Hide();
				}
			}
		}

		public void Hide()
		{
			for(int i = 0; i < statsLines.Length; i++)
			{
				statsLines[i].Hide();
			}
		}

		StatsLine[] statsLines;

		private sealed class StatsLine : StatsLineBase
		{
			public StatsLine(Transform transform) : base(transform)
			{
				mainAnim = transform.GetComponent<Animation>();
				nameLabelAnim = nameLabel.GetComponent<Animation>();
				iconAnim = icon.GetComponent<Animation>();
				valueAnimatedLabel = valueLabel.GetComponent<AnimatedDigitsText>();
				// Visibility here follows the CanvasGroup alpha and the show and hide clips rather
				// than GameObject activation. That is why IsVisible and SetLineVisibility are
				// overridden.
				isVisible = mainAnim.GetComponent<CanvasGroup>().alpha != 0;
			}

			protected override bool IsVisible { get { return isVisible; } }

			protected override void SetLineVisibility(bool isVisible)
			{
				this.isVisible = isVisible;
				string animationName = isVisible ? CommonAnimations.ShowCanvasGroupScale.ToString() : CommonAnimations.HideCanvasGroupScale.ToString();
				mainAnim.PlayQueued(animationName, QueueMode.PlayNow);
			}

			protected override void SetValue(int value)
			{
				// The number counts from the previous value shown on this row. Because lastValue
				// starts at 0, the first display counts up from zero.
				valueAnimatedLabel.PlayLerpTextAnimation(lastValue, value);
				lastValue = value;
			}

			protected override void ConfigurateAndShowIcon()
			{
				iconAnim.PlayQueued(CommonAnimations.ShowGraphic.ToString(), QueueMode.PlayNow);
			}

			protected override void ShowNameLabel()
			{
				nameLabelAnim.PlayQueued(CommonAnimations.ShowCanvasGroupScale.ToString(), QueueMode.PlayNow);
			}

			Animation mainAnim;
			Animation nameLabelAnim;
			Animation iconAnim;
			AnimatedDigitsText valueAnimatedLabel;
			int lastValue;
			bool isVisible;
		}
	}

	public sealed class StatsViewFacade
	{
		public StatsViewFacade(WeaponStatsView weaponStatsView, ClothesStatsView clothesStatsView)
		{
			this.weaponStatsView = weaponStatsView;
			this.clothesStatsView = clothesStatsView;
		}

		public void Show(EquipItemStats stats, EquipmentSlot slot)
		{
			if(slot == EquipmentSlot.Weapon)
			{
				this.clothesStatsView.Hide();
				this.weaponStatsView.Show(stats);
				return;
			}

			// A slot passes when all its bits lie inside the clothes mask. The weapon slot is
			// checked first, so it never reaches this test.
			if((slot & ItemsManager.Instance.clothesSlots) == slot)
			{
				this.weaponStatsView.Hide();
				this.clothesStatsView.Show(stats, slot);
				return;
			}

			this.weaponStatsView.Hide();
			this.clothesStatsView.Hide();
		}

		public void Hide()
		{
			weaponStatsView.Hide();
			clothesStatsView.Hide();
		}

		WeaponStatsView weaponStatsView;
		ClothesStatsView clothesStatsView;
	}

	public sealed class WeaponStatsView
	{
		public WeaponStatsView(Transform transform)
		{
			this.mainAnim = transform.GetComponent<Animation>();
			this.mainAnim.enabled = false;
			this.mainAnim.enabled = true;
			this.capacityLabel = transform.FindChildComponent<Text>("CapacityAmount");
			this.damageLabel = transform.FindChildComponent<AnimatedDigitsText>("Damage/Amount");

			this.distanceLabel = transform.FindChildComponent<AnimatedDigitsText>("DistanceAmount");
			this.firerateLabel = transform.FindChildComponent<AnimatedDigitsText>("FirerateAmount");
			CheckAnimations();
			Hide();
		}

		public void Show(EquipItemStats stats)
		{
			// The label shows the clip size first and the bullets left second, for example 30/12
			// when the clip holds 30 and 12 remain.
			this.capacityLabel.text = string.Format("{0}/{1}", stats[(byte)PlayerStats.ReloadClipSize].stat, stats[(byte)PlayerStats.BulletsLeftInClip].stat);

			// Each figure counts from the value shown last time, starting from 0 on the first
			// Show. The last values are stored only after all three animations have started.
			this.damageLabel.PlayLerpTextAnimation(lastDamage, (int)stats[(byte)PlayerStats.DamagePerBullet].stat);
			this.distanceLabel.PlayLerpTextAnimation(lastDistance, (int)stats[(byte)PlayerStats.Distance].stat);
			this.firerateLabel.PlayLerpTextAnimation(lastFirerate, (int)stats[(byte)PlayerStats.Firerate].stat);

			lastDamage = (int)stats[(byte)PlayerStats.DamagePerBullet].stat;
			lastDistance = (int)stats[(byte)PlayerStats.Distance].stat;
			lastFirerate = (int)stats[(byte)PlayerStats.Firerate].stat;
			
			if(!isVisible)
			{
				this.mainAnim.PlayQueued(CommonAnimations.ShowCanvasGroupScale.ToString(), QueueMode.PlayNow);
				isVisible = true;
			}
		}

		public void Hide()
		{
			if(isVisible)
			{
				this.mainAnim.PlayQueued(CommonAnimations.HideCanvasGroupScale.ToString(), QueueMode.PlayNow);
				isVisible = false;
			}
		}

		private void CheckAnimations()
		{
			// Both clip names that Show and Hide play are looked up once here, and a missing clip
			// is only logged.
			if(mainAnim[CommonAnimations.HideCanvasGroupScale.ToString()] == null)
			{
				Debug.LogWarning("HideCanvasGroup animation clip is absent, object: " + mainAnim.name);
			}

			if(mainAnim[CommonAnimations.ShowCanvasGroupScale.ToString()] == null)
			{
				Debug.LogWarning("ShowCanvasGroup animation clip is absent, object: " + mainAnim.name);
			}
		}
		
		Animation mainAnim;
		Text capacityLabel;
		AnimatedDigitsText damageLabel;
		AnimatedDigitsText firerateLabel;
		AnimatedDigitsText distanceLabel;
		bool isVisible;
		bool diffIsVisible;
		int lastDamage;
		int lastDistance;
		int lastFirerate;
	}
}
