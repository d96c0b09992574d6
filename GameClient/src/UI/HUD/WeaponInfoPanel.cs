/*
 * Displays the local avatar's current weapon name and icon. It is hidden while the match is
 * finished, in replay mode, or when there is no local avatar. IsVisible switches both the alpha
 * and raycast blocking through the CanvasGroup. Update reloads the icon and localized name only
 * when the avatar's weapon differs from currentWeapon.
 */
using System;
using Common;
using GameClient.Player;
using GameClient.Resources;
using GameClient.UI.MainMenu;
using UnityEngine;
using UnityEngine.UI;

namespace GameClient.UI.HUD
{
	[RequireComponent(typeof(CanvasGroup))]
	public sealed class WeaponInfoPanel : MonoBehaviour
	{
		private Text weaponNameLabel;
		private DownloadableIcon WeaponImage;

		private CanvasGroup canvasGroup;
		private bool isVisible = false;
		private AvatarDescription avatarDescription;

		/// <summary>
		/// Holds the last weapon shown. Because it is publicly settable, changing it from outside
		/// can force or suppress the next reload.
		/// </summary>
		public ulong currentWeapon { get; set; }

		public bool IsVisible
		{
			get { return isVisible; }
			set
			{
				isVisible = value;
				canvasGroup.blocksRaycasts = value;
				canvasGroup.alpha = value ? 1 : 0;
			}
		}

		private void Awake()
		{
			// Assigns and null-checks in one expression. A missing child object makes Find return
			// null, so GetComponent fails before the custom message is reached.
			if ((weaponNameLabel = transform.Find("WeaponName").GetComponent<Text>()) == null)
			{
				throw new NullReferenceException(
					string.Format("{0} can't found child component \"Text\" on \"WeaponName\"", name));
			}

			if ((WeaponImage = transform.Find("WeaponIconFillZone/WeaponImage").GetComponent<DownloadableIcon>()) ==
				null)
			{
				throw new NullReferenceException(
					string.Format(
						"{0} can't found child component \"DownloadableIcon\" on \"WeaponIconFillZone/WeaponImage\"",
						name));
			}

			if ((canvasGroup = GetComponent<CanvasGroup>()) == null)
				canvasGroup = gameObject.AddComponent<CanvasGroup>();

			canvasGroup.interactable = true;

			// Starts hidden and non-blocking until Update finds a local avatar.
			IsVisible = false;
		}

		private void Update()
		{
			if (GameMatch.instance.IsFinished() || GameMatch.instance.replayMode ||
				GameMatch.instance.localAvatarID == 0)
			{
				if (isVisible)
					IsVisible = false;
				return;
			}

			if(avatarDescription == null)
				avatarDescription = GameMatch.instance.GetAvatarManager().LocalAvatarDescription;
			
			if (!IsVisible)
				IsVisible = true;

			// When the weapon is unchanged, no icon download or localization lookup is repeated.
			if(avatarDescription.currentWeapon==currentWeapon)
                return;
			
			var weaponItem = ItemsManager.Instance.GetItemById(avatarDescription.currentWeaponItemId);

			// The item's name is used both as the icon resource key and as the localization key.
			WeaponImage.DownloadIcon(weaponItem.name, ResourceType.WeaponIcon);

            weaponNameLabel.text = LocalizationManager.instance.GetLocalizedValue(weaponItem.name);
            currentWeapon = avatarDescription.currentWeapon;
		}
	}
}
