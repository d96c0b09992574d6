using UnityEngine;

namespace PostEffects
{
    /// <summary>
    /// Base of the image effects. Each effect owns its material; the blur material and the
    /// quarter-resolution blurred copy of the screen are shared by all effects, and the copy is
    /// made at most once per frame, by whichever effect needs it first.
    /// </summary>
    [System.Serializable]
    public abstract class PostEffect
    {
        /// <summary>
        /// The camera the effects render for; its HDR setting picks shader passes.
        /// </summary>
        public static Camera camera;

        /// <summary>
        /// Set when the shared downsampled screen is in use, so effects that can start from it
        /// (Bloom) do so instead of downsampling the source themselves.
        /// </summary>
        public static bool needDownsample;

        protected static Material blurMaterial;
        protected static RenderTexture downsampledScreen;
        private static int downsampleFrame = -1;

        /// <summary>
        /// True once the downsampled screen has been made in the current frame.
        /// </summary>
        protected static bool downsampleCreated
        {
            get { return downsampledScreen != null && downsampleFrame == Time.frameCount; }
        }

        public Material material { get; set; }

        public abstract void CreateResources();

        public abstract void DestroyResources();

        /// <summary>
        /// Creates the effect's material and the shared blur material when they are missing.
        /// </summary>
        public void CheckResources()
        {
            if (material == null)
            {
                CreateResources();
            }

            if (blurMaterial == null)
            {
                blurMaterial = new Material(Shader.Find("Hidden/Blur")) { hideFlags = HideFlags.HideAndDontSave };
            }
        }

        /// <summary>
        /// Makes the shared blurred copy of the source at quarter resolution, with the same two
        /// blur passes Bloom uses, at intensity 1 and threshold 0.
        /// </summary>
        protected void Downsample(RenderTexture source)
        {
            int width = source.width / 4;
            int height = source.height / 4;

            if (downsampledScreen != null)
            {
                RenderTexture.ReleaseTemporary(downsampledScreen);
            }
            downsampledScreen = RenderTexture.GetTemporary(width, height);

            RenderTexture blurred = RenderTexture.GetTemporary(source.width, height, 0);
            blurMaterial.SetVector("_Params", new Vector4(0, 1f / height, 0, 0));
            Graphics.Blit(source, blurred, blurMaterial, 1);
            blurMaterial.SetVector("_Params", new Vector4(1f / width, 0, 1f, 0));
            Graphics.Blit(blurred, downsampledScreen, blurMaterial, 2);
            RenderTexture.ReleaseTemporary(blurred);

            downsampleFrame = Time.frameCount;
        }

        protected static void DestroyImmediate(Object obj)
        {
            Object.DestroyImmediate(obj);
        }
    }
}
