using System;
using UnityEngine;
using UnityEngine.UI;

namespace GameClient.UI
{
	// Базовый класс для обработки вращения 3Д объектов
	public abstract class ModelViewerRenderer
	{
		protected RenderTexture renderTexture; // Сохраняет результат отрисовки с камеры
		protected Camera renderingCamera; // Камера, отображающая модель
		protected RawImage image; // Изображение, воспроизводящее текстуру
		protected GameObject pivotGameObject; // Объект в котором размещается отображаемая модель 
		protected GameObject model; // Отображаемый объект
		private float distance; // Отступ расположения объекта от камеры

		#region Processing events
		protected abstract void ProcessDrag();
		protected abstract void ProcessDragStart();
		#endregion

		// Перечисления параметров для заполнения при создании
		public ModelViewerRenderer(Camera renderingCamera, RenderTexture renderTexture, RawImage image)
		{
			this.renderingCamera = renderingCamera;
			this.renderTexture = renderTexture;
			this.image = image;
			// If any reference is null, nothing is set up and pivotGameObject stays null, so
			// RenderingModel must not be set.
			if (InitializationVerification())
			{
				renderingCamera.targetTexture = renderTexture;
				image.enabled = true;
				image.raycastTarget = true;
				image.texture = renderTexture;
				renderingCamera.orthographic = true;
				// Each new instance adds another DragHandler to the same image.
				DragHandler dragHandler = image.gameObject.AddComponent<DragHandler>();
				dragHandler.OnDragCallback = ProcessDrag;
				dragHandler.OnDragStartCallback = ProcessDragStart;
				Sensitivity = 0.5f;
				
				pivotGameObject = new GameObject("Pivot");
				// The pivot is parented to the camera, so its local Z is the distance in front of
				// the lens.
				pivotGameObject.transform.SetParent(renderingCamera.transform, false);
			}
		}

		#region Properties implementation

		// Отвечает за чувствительность реагирования курсора на движения вращения на объекте
		public virtual float Sensitivity
		{
			get; set;
		}

		// Отвечает за растояние модели от камеры
		public virtual float Distance
		{
			get
			{
				return distance;
			}
			set
			{
				distance = value;
				// Negative distances are clamped to zero. The value takes effect only the next
				// time a model is set.
				if (distance < 0)
				{
					distance = 0;
				}
			}
		}

		// Возвращает или задает отображаемый объект
		public virtual GameObject RenderingModel
		{
			get
			{
				return model;
			}
			set
			{
				// The previous model is destroyed even when the new value is null, so assigning
				// null clears the view.
				if (model != null)
				{
					UnityEngine.Object.Destroy(model);
					model = null;
				}
				if (value == null)
				{
					Debug.LogWarning("Model can not be null! It will be not setted");
					return;
				}

				model = value;
				// Parenting keeps the model's local transform, and it is then recentred inside the
				// pivot.
				model.transform.SetParent(pivotGameObject.transform, false);
				SetDistanceAndDefaultRotation();
			}
		}
		#endregion

		#region Methods implementations
		// Задает значения отклонения модели от камеры и положения в зависимости от задаваемой модели
		protected virtual void SetDistanceAndDefaultRotation()
		{
			if (model == null)
			{
				Debug.LogWarning("The model is not setted, so nearest point cannot be setted");
				return;
			}

			// Only a MeshRenderer on the root object is considered; models whose mesh sits in
			// child objects keep their previous pivot placement.
			MeshRenderer modelMeshRenderer = model.GetComponent<MeshRenderer>();
			if (modelMeshRenderer == null)
			{
				Debug.LogWarning("The model does not has a mesh component, so nearest point cannot be setted");
				return;
			}

			// The X, Y and Z parts are zeroed while the current w is kept.
			pivotGameObject.transform.localRotation = new Quaternion(0f, 0f, 0f, pivotGameObject.transform.rotation.w);
			pivotGameObject.transform.localPosition = Vector3.zero;

			// Высчитываем положение объекта от камеры так, чтобы он отображался на все рабочее пространство
			float distantToZero = Mathf.Max(
				modelMeshRenderer.bounds.extents.x,
				modelMeshRenderer.bounds.extents.y,
				modelMeshRenderer.bounds.extents.z);
			// Example: largest extent 2, distance 1 and near plane 0.3 place the pivot 3.3 units
			// in front.
			float distantToCamera = distantToZero + distance + renderingCamera.nearClipPlane;
			pivotGameObject.transform.position = pivotGameObject.transform.position
				+ renderingCamera.transform.forward * distantToCamera;
			CompareCenters(pivotGameObject, modelMeshRenderer);

			// Подогоняем размер объекта под размеры изображения
			float ratio = (float)renderTexture.width / (float)renderTexture.height;
			// Example: extent 2 on a 2:1 texture gives size 1. The orthographic size is half the
			// height in view.
			renderingCamera.orthographicSize = distantToZero / ratio;


			// When depth is the largest extent, the model is turned 90 degrees so that its long
			// side faces the camera.
			if (distantToZero == modelMeshRenderer.bounds.extents.z)
			{
				pivotGameObject.transform.rotation = Quaternion.Euler(0, 90, 0);
			}
		}
		#endregion

		// Проверяет на нулевые места: если ссылки пустые - выводит ошибку, возвращает сохранение
		protected virtual bool InitializationVerification()
		{
			bool saving = true;
			if (renderingCamera == null)
			{
				Debug.LogError("Rendering camera can't be null! Model viewer will not work correctly");
				saving = false;
			}
			if (renderTexture == null)
			{
				Debug.LogError("Render texture can't be null! Model viewer will not work correctly");
				saving = false;
			}
			if (image == null)
			{
				Debug.LogError("RawImage can't be null! Model viewer will not work correctly");
				saving = false;
			}
			return saving;
		}

		// Сравнивает центры объектов и централизует их в одном мировом центре (0,0,0)
		private void CompareCenters(GameObject mainObj, MeshRenderer meshForCentralization)
		{
			// Перемещаем централизуемый объект в мировой центр
			meshForCentralization.transform.position = mainObj.transform.position;
			// ПОлучаем разницу от мирового центра
			Vector3 difference = mainObj.transform.position - meshForCentralization.bounds.center;
			// Обновляем позицию централизуемого объекта в соответсвии с разницей
			meshForCentralization.gameObject.transform.position = mainObj.transform.position + difference;
		}
	}
}
