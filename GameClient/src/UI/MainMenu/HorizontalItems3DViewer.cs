/*
 * Shows a 3D item model in a RawImage by rendering it off screen. The constructor creates a camera
 * placed far from the main menu object that sees only the MainMenu3d layer, plus a render texture
 * sized to the image, and passes both to a HorizontalModelViewerRenderer. SetItem loads a model
 * prefab from Resources by resource type and name and hands the new instance to the renderer. Show
 * and Hide only toggle the image.
 */
using UnityEngine;
using UnityEngine.UI;
using ResourceType = GameClient.Resources.ResourceType;

namespace GameClient.UI.MainMenu
{
	public class HorizontalItems3DViewer
	{
		private HorizontalModelViewerRenderer modelViewer;
		private RawImage image;

		public HorizontalItems3DViewer(RawImage image)
		{
			this.image = image;
			modelViewer = new HorizontalModelViewerRenderer(CreateCamera(), CreateRenderTexture(), image);
		}

		public void SetItem(string name, ResourceType resourceType)
		{
			// This name check works because each instance is renamed to the requested name below,
			// replacing Unity's "(Clone)" suffix.
			if(modelViewer.RenderingModel != null && modelViewer.RenderingModel.name == name)
			{
				return;
			}

			var renderingModel = GameObject.Instantiate(UnityEngine.Resources.Load<GameObject>(GetItemModelPath(name, resourceType)));
			renderingModel.name = name;
			modelViewer.RenderingModel = renderingModel;
		}

		public void Hide()
		{
			image.enabled = false;
		}

		public void Show()
		{
			image.enabled = true;
		}

		private string GetItemModelPath(string name, ResourceType resourceType)
		{
			// The path has the form content/<resource type>/model_menu/<name>, relative to a
			// Resources folder.
			return string.Format("content/{0}/model_menu/{1}", resourceType.ToString(), name);
		}

		protected virtual Camera CreateCamera()
		{
			Camera camera = new GameObject("RenderingCamera", typeof(Camera)).GetComponent<Camera>();
			camera.depth = -10;
			// An offset of 1000 on each axis keeps the camera away from the menu scene.
			camera.transform.position = MainMenuApplication.Instance.transform.position + new Vector3(1000, 1000, 1000);
			camera.cullingMask = 1 << LayerMask.NameToLayer("MainMenu3d");
			camera.clearFlags = CameraClearFlags.SolidColor;
			return camera;
		}

		protected virtual RenderTexture CreateRenderTexture()
		{
			ClientMonitor.logger.Log(Common.Debug.LogTag.UI, "Create render texture: width = " + (int)image.rectTransform.rect.width 
				+ ", height = " + (int)image.rectTransform.rect.height, 0u);
			// Abs keeps both sizes non-negative even if the rect reports a negative size; 24 is
			// the depth buffer bit count.
			return new RenderTexture(Mathf.Abs((int)image.rectTransform.rect.width), Mathf.Abs((int)image.rectTransform.rect.height), 24);
		}
	}
}
