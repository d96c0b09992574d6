/*
 * Bloom that builds a quarter-resolution bright-pass image, blurs it and composites it over the
 * source. The bright pass either reuses the base class's shared downsampled screen or runs a
 * two-step separable downsample with blurMaterial. Blur iterations then ping-pong vertically and
 * horizontally between two temporary textures before pass 1 of the bloom material adds the result
 * to the source.
 */
using UnityEngine;

namespace PostEffects
{
    [System.Serializable]
    public class Bloom : PostEffect
    {

        [Range(0f, 1.5f)]
        public float bloomThreshold = 0.25f;
        [Range(0f, 2.5f)]
        public float bloomIntensity = 0.75f;
        [Range(1f, 4f)]
        public int bloomBlurIterations = 1;


        public override void CreateResources()
        {
            if (material) { return; }
            Shader blurShader = Shader.Find("Hidden/Bloom");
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

            // Quarter resolution: 1920 by 1080 gives 480 by 270, so texel sizes are 1/480 and
            // 1/270.
            int rtWidth = source.width / 4;
            int rtHeight = source.height / 4;
            float texelSizeX = 1f / rtWidth;
            float texelSizeY = 1f / rtHeight;

            RenderTexture downsampled = RenderTexture.GetTemporary(rtWidth, rtHeight);

            if (needDownsample)
            {
                //If Downsample is created use it, otherwise create it and call PostEffect.Downsample
                if (!downsampleCreated)
                {
                    Downsample(source);
                }
                material.SetVector("_Params", new Vector4(0, 0, bloomIntensity, bloomThreshold));
                Graphics.Blit(downsampledScreen, downsampled, material, 0);
            }
            else
            {
                // A vertical pass at full width and quarter height comes first, then a horizontal
                // pass that also applies intensity and threshold, so each blit scales only one
                // axis.
                RenderTexture blurred = RenderTexture.GetTemporary(source.width, rtHeight, 0);	//first downsample
                blurMaterial.SetVector("_Params", new Vector4(0, texelSizeY, 0, 0));
                Graphics.Blit(source, blurred, blurMaterial, 1);

                blurMaterial.SetVector("_Params", new Vector4(texelSizeX, 0, bloomIntensity, bloomThreshold));
                Graphics.Blit(blurred, downsampled, blurMaterial, 2);
                RenderTexture.ReleaseTemporary(blurred);
            }

            RenderTexture blurred2 = RenderTexture.GetTemporary(rtWidth, rtHeight);

            // Each iteration blurs vertically into blurred2 and then horizontally back into
            // downsampled, so the result always ends in downsampled; DiscardContents marks the
            // texture just read as no longer needed.
            for (int iter = 0; iter < bloomBlurIterations; iter++)
            {
                blurMaterial.SetVector("_Params", new Vector4(0, texelSizeY, 0, 0));
                Graphics.Blit(downsampled, blurred2, blurMaterial, 0);
                downsampled.DiscardContents();

                blurMaterial.SetVector("_Params", new Vector4(texelSizeX, 0, 0, 0));
                Graphics.Blit(blurred2, downsampled, blurMaterial, 0);
                blurred2.DiscardContents();
            }
            RenderTexture.ReleaseTemporary(blurred2);

            material.SetTexture("_Bloom", downsampled);
            Graphics.Blit(source, destination, material, 1);

            // The bloom texture is released only after the final blit that samples it through
            // _Bloom.
            RenderTexture.ReleaseTemporary(downsampled);
        }
    }
}
