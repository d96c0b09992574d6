/*
 * Contrast enhancement that gives the shader both the source and a blurred, downsampled copy of
 * the screen, with intensity and threshold packed into _Params. The downsampled screen comes from
 * the shared PostEffect base and is produced here only when it does not exist yet, so other
 * effects can reuse it.
 */
using UnityEngine;

namespace PostEffects
{
    [System.Serializable]
    public class ContrastEnhance : PostEffect
    {
        public float contrastIntensity = 0.5f;
        public float contrastThreshold;

        public override void CreateResources()
        {
            if (material)
            {
                return;
            }
            Shader blurShader = Shader.Find("Hidden/ContrastEnhance");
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
            // The downsample runs at most once while downsampleCreated stays set, so a copy
            // already made by another effect is reused instead of rebuilt.
            if (!downsampleCreated)
            {
                Downsample(source);
            }
            material.SetTexture("_MainTexBlurred", downsampledScreen);
            material.SetVector("_Params", new Vector4(0, 0, contrastIntensity, contrastThreshold));
            Graphics.Blit(source, destination, material,0);
        }
    }
}
