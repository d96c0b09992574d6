using UnityEngine.EventSystems;

namespace GameClient.UI
{
	// Обрабатывает движение курсора по изображению
	public class DragHandler : UnityEngine.MonoBehaviour, IDragHandler, IBeginDragHandler
	{
		public System.Action OnDragCallback; // Обработчик движения
		public System.Action OnDragStartCallback; // Обработчик начала движения

		#region Implementations of interfaces
		public void OnDrag(PointerEventData data)
		{
			// Throws if no callback is assigned.
			OnDragCallback();
		}

		public void OnBeginDrag(PointerEventData data)
		{
			OnDragStartCallback();
		}
		#endregion
	}
}
