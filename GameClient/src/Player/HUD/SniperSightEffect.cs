/*
 * Post-processes the camera image with a sniper-sight shader whose overlay is set through
 * SetTexture; Initialize must run first, because the material is null until then.
 */
using UnityEngine;

namespace GameClient.Player.HUD
{
	public class SniperSightEffect : MonoBehaviour
	{
		private Material material;

        public void Initialize()
        {
            material = new Material(Shader.Find("Custom/SniperPostProcessing"));
        }

        public void SetTexture(Texture2D tex)
        {
            material.SetTexture("_SightTex", tex);
        }

		void OnRenderImage(RenderTexture src, RenderTexture dest)
		{
			Graphics.Blit(src, dest, material);
		}
	}
}
