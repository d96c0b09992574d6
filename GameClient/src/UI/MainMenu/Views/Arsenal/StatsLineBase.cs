/*
 * Base behavior for one stat row made of a name label, an icon and a value label. Show makes the
 * row visible if needed and fills it from a slot and a stat index. The virtual hooks let
 * subclasses replace how visibility, the value and reveal effects are applied, for example with
 * animations.
 */
using UnityEngine;
using UnityEngine.UI;
using Common;

namespace GameClient.UI.MainMenu.Views.Arsenal
{
	public class StatsLineBase
	{
		public StatsLineBase(Transform transform)
		{
			this.nameLabel = transform.FindChildComponent<Text>("Name");
			this.icon = transform.FindChildComponent<Image>("Icon");
			this.valueLabel = transform.FindChildComponent<Text>("Value");
			this.gameObject = transform.gameObject;
		}

		/// <summary>
		/// The base treats an active GameObject as visible; subclasses that show rows by animation
		/// override this check.
		/// </summary>
		protected virtual bool IsVisible { get { return this.gameObject.activeSelf; } }

		public virtual void Show(EquipmentSlot slot, int statIndex, EquipItemDisplayStat stat)
		{
			if( !IsVisible)
			{
				SetLineVisibility(true);
			}

			SetNameLabel(slot, statIndex);
			SetIcon(slot, statIndex);
			SetValue((int)stat.stat);
		}

		public void Hide()
		{
			if(IsVisible)
			{
				SetLineVisibility(false);
			}
		}

		private void SetNameLabel(EquipmentSlot slot, int statIndex)
		{
			// The label is rewritten, and ShowNameLabel called, only when the localized text
			// changes, so reveal effects don't repeat for the same stat.
			string newValue = LocalizationManager.instance.GetLocalizedValue($"characteristic{statIndex}{slot}");
			if(nameLabel.text != newValue)
			{
				nameLabel.text = newValue;
				ShowNameLabel();
			}
				
		}

		private void SetIcon(EquipmentSlot slot, int statIndex)
		{
			// Sprites are loaded from Sprites/UI/ plus the slot name on every call and picked by
			// stat index. An index past the loaded sprites, or a sprite with the same name, leaves
			// the icon untouched.
			var sprites = UnityEngine.Resources.LoadAll<Sprite>(STATS_ICONS_PATH+slot);
			if(statIndex < sprites.Length && icon.sprite.name != sprites[statIndex].name)
			{
				icon.sprite = sprites[statIndex];
				ConfigurateAndShowIcon();
				sprites = null;
			}
		}

		protected virtual void SetLineVisibility(bool isVisible)
		{
			this.gameObject.SetActive(isVisible);
		}

		protected virtual void SetValue(int value)
		{
			valueLabel.text = value.ToString();
		}

		protected virtual void ConfigurateAndShowIcon()
		{
			icon.enabled = true;
		}

		protected virtual void ShowNameLabel()
		{
			nameLabel.enabled = true;
		}

		protected GameObject gameObject;
		protected Text nameLabel;
		protected Image icon;
		protected Text valueLabel;
		const string STATS_ICONS_PATH = "Sprites/UI/";
	}
}
