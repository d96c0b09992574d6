/*
 * Toggle that flips on pointer down instead of on release; the empty click handler stops the
 * release from flipping it back.
 */
using GameClient.Audio;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace GameClient.UI
{
	using GameClient.UI.MainMenu;

	public class PointerDownToggle : Toggle, IPointerDownHandler, IPointerClickHandler
	{
		public override void OnPointerClick(PointerEventData eventData)
		{

		}
		public override void OnPointerDown(PointerEventData eventData)
		{
			// Inactive or non-interactable toggles ignore the press, so neither state nor sound
			// changes.
			if (!IsActive() || !IsInteractable())
				return;

			isOn = !isOn;

			// The sound plays only when the toggle turns on.
			if (isOn)
			{
				AudioManager.PlayUISound(MainMenuSoundNames.GetSoundName(MainMenuSoundNames.SoundType.buttonClick));
			}
		}
	}
}
