/*
 * Renders the camera image through a grayscale shader; the material is created in Awake and
 * destroyed with the component.
 */
using UnityEngine;

namespace GameClient.Player.HUD
{
	public class ReplayEffect : MonoBehaviour
	{
		private Material material;

		void Awake()
		{
			material = new Material(Shader.Find("Hidden/Grayscale Effect"));
		}

		void OnDestroy()
		{
			Destroy(material);
			material = null;
		}

		void Update() { }

		void OnRenderImage(RenderTexture source, RenderTexture destination)
		{
			Graphics.Blit(source, destination, material);
		}
	}
}
