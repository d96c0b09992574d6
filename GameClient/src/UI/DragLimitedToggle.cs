/*
 * Toggle that flips isOn when a drop ends on it close to where the pointer went down, and plays
 * the UI click sound after the base handling of every ordinary click.
 */
using GameClient.Audio;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace GameClient.UI
{
	using GameClient.UI.MainMenu;

	public class DragLimitedToggle : Toggle, IPointerDownHandler, IDropHandler
	{
		private Vector3 pointerDownPosition;

		public DragLimitedToggle()
		{
			DragLimit = 25;
		}

		public int DragLimit { get; set; }

		public override void OnPointerDown(PointerEventData eventData)
		{
			pointerDownPosition = Input.mousePosition;
		}

		public override void OnPointerClick(PointerEventData eventData)
		{
			base.OnPointerClick(eventData);
			AudioManager.PlayUISound(MainMenuSoundNames.GetSoundName(MainMenuSoundNames.SoundType.buttonClick));
		}

		public virtual void OnDrop(PointerEventData eventData)
		{
			// The distance is in screen pixels from the stored press position: with DragLimit 25,
			// a drop 10 pixels away flips the toggle, and one 25 or more away leaves it as it was.
			if (IsActive() && IsInteractable() && Vector3.Distance(pointerDownPosition, Input.mousePosition) < DragLimit)
			{
				isOn = !isOn;
			}
		}
	}
}
