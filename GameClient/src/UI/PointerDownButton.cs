/*
 * Fires onClick on pointer down when the button is active and interactable. The empty click
 * override keeps the release from firing it again.
 */
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace GameClient.UI
{
	public class PointerDownButton : Button, IPointerDownHandler
	{
		public override void OnPointerClick(PointerEventData eventData)
		{
		}

		public override void OnPointerDown(PointerEventData eventData)
		{
			if (!IsActive() || !IsInteractable())
				return;
			onClick.Invoke();
		}
	}
}
