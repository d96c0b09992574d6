/*
 * Turns a drop that ends on the button into a click, but only when the pointer ends up less than
 * DragLimit screen pixels from where it went down.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Events;

namespace GameClient.UI
{
	public class DragLimitedButton : Button, IPointerDownHandler, IDropHandler
	{
		private Vector3 pointerDownPosition;

		public DragLimitedButton()
		{
			DragLimit = 25;
		}

		public int DragLimit { get; set; }

		public override void OnPointerDown(PointerEventData eventData)
		{
			pointerDownPosition = Input.mousePosition;
		}

		public virtual void OnDrop(PointerEventData eventData)
		{
			// With the default limit of 25, a release 10 pixels away clicks, while one 30 pixels
			// away does nothing.
			if (IsActive() && IsInteractable() && Vector3.Distance(pointerDownPosition, Input.mousePosition) < DragLimit)
			{
				onClick.Invoke();
			}
		}
	}
}
