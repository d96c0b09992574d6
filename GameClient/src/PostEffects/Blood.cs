/*
 * Screen-space blood overlay that draws the source through the Hidden/Blood shader in one blit.
 * The material is created lazily once and destroyed with the effect; Render packs aspect ratio,
 * inverse threshold, roundness and intensity into one vector.
 */
using UnityEngine;

namespace PostEffects
{
    [System.Serializable]
    public class Blood : PostEffect
    {
        [Range(0.01f, 1f)]
        public float bloodThreshold = 0.2f;
        [Range(0f, 1f)]
        public float bloodIntensity = 0.4f;
        [Range(0f, 1f)]
        public float bloodRoundness = 0.4f;
        public override void CreateResources()
        {
            if (material)
            {
                return;
            }

            Shader blurShader = Shader.Find("Hidden/Blood");
            material = new Material(blurShader) { hideFlags = HideFlags.HideAndDontSave };
        }
        public override void DestroyResources()
        {
            if (material)
            {
                DestroyImmediate(material);
            }
        }
        public void Render(RenderTexture source, RenderTexture destination, RenderBuffer depthBuffer)
        {
            CheckResources();
            // For a 1920 by 1080 source the aspect is about 1.78, and a threshold of 0.2 is sent
            // as 5; the Range attribute keeps the threshold at 0.01 or more, so the inverse stays
            // at or below 100.
            material.SetVector("_Params", new Vector4((float)source.width / (float)source.height, 1f / bloodThreshold, bloodRoundness, bloodIntensity));
            Graphics.Blit(source, destination, material, 0);
        }
    }
}
