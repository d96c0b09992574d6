using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace GameClient.UI
{
	/// <summary>
	/// Defines whether the current scene's scroll view is being pressed and the speed of its movement.
	/// </summary>
	public class ScrollController : MonoBehaviour, IDragHandler, IBeginDragHandler, IEndDragHandler
	{
		/// <summary>
		/// Whether the current scene's scroll view is pressed.
		/// </summary>
		public bool IsPressed
		{
			get; private set;
		}

		/// <summary>
		/// Scroll view movement speed.
		/// </summary>
		public Vector2 Delta
		{
			get; private set;
		}

		public void OnDrag(PointerEventData eventData)
		{
			// Holds only the last drag delta of the frame and is cleared in LateUpdate, so readers
			// must poll it during Update.
			Delta = eventData.delta;
		}

		private void LateUpdate()
		{
			// Without this reset, the last delta would remain after the pointer stops moving.
			Delta = Vector2.zero;
		}

		public void OnBeginDrag(PointerEventData eventData)
		{
			IsPressed = true;
		}

		public void OnEndDrag(PointerEventData eventData)
		{
			IsPressed = false;
		}
	}
}
