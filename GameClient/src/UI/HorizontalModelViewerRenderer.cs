using UnityEngine;
using UnityEngine.UI;

namespace GameClient.UI
{
	// Отображает горизонтально вращающийся 3Д объект
	public class HorizontalModelViewerRenderer : ModelViewerRenderer
	{
		private bool isDragStart; // Указывает на начало движения курсора
		private float lastMousePositionX; // Позиция курсора в предыдущем кадре

		// Перечисления параметров для заполнения при создании
		public HorizontalModelViewerRenderer(Camera renderingCamera, RenderTexture renderTexture, RawImage image) : base(renderingCamera, renderTexture, image)
		{
		}

		#region Drag processing events
		// Обрабатывает движение курсора
		protected override void ProcessDrag()
		{
			float mousePositionX = Input.mousePosition.x;
			// The first drag event only records the position, so the leftover position from the
			// last drag does not cause a jump.
			if (isDragStart)
			{
				isDragStart = false;
			}
			else
			{
				// Pixels moved since the previous drag event. Example: 10 px at sensitivity 0.5
				// turns the model 5 degrees.
				float mouseSpeedX = mousePositionX - lastMousePositionX;
				if (model != null)
				{
					// Vector3.down makes a rightward drag turn the model clockwise when seen from
					// above.
					pivotGameObject.transform.Rotate(Vector3.down, mouseSpeedX * Sensitivity, Space.World);
				}
			}
			// The position is recorded even when no model is set.
			lastMousePositionX = Input.mousePosition.x;
		}

		// Подготавливает обработку движения курсора
		protected override void ProcessDragStart()
		{
			isDragStart = true;
		}
		#endregion
	}
}
