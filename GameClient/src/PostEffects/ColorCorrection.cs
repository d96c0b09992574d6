/*
 * Color grading through the Amplify Color base shader, driven by exposure, filmic tonemapping
 * constants, a white point and a lookup texture. Render sets these shader values, then picks a
 * shader pass from the quality level, color space, the camera's HDR flag, dithering and the
 * tonemapper, and blits once.
 */
using System;
using UnityEngine;

namespace PostEffects
{
    [System.Serializable]
    public class ColorCorrection : PostEffect
    {
        /// <summary>
        /// With a size of 32, LutWidth works out to 1024 and LutHeight to 32.
        /// </summary>
        public const int LutSize = 32;
        public const int LutWidth = LutSize * LutSize;
        public const int LutHeight = LutSize;

        public float Exposure = 1.0f;
        public Tonemapping Tonemapper;
        public bool ApplyDithering;
        public float LinearWhitePoint = 11.2f;
        public Quality QualityLevel = Quality.Standard;

        public Texture LutTexture;         

        public override void CreateResources()
        {
            Shader colorShader = Shader.Find("Hidden/Amplify Color/Base");
            material = new Material(colorShader);
        }

        public override void DestroyResources()
        {
            if (material != null)
            {
                DestroyImmediate(material);
            }
        }

        // Selection of proper shader pass.
        private int ComputeShaderPass()
        {
            bool mobileMode = QualityLevel == Quality.Mobile;
            bool linearMode = QualitySettings.activeColorSpace == ColorSpace.Linear;
            bool hdrMode = PostEffect.camera.allowHDR;

            // The pass index is built from offsets: mobile adds 18; HDR adds 2, plus 8 for linear,
            // 4 for dithering and the tonemapper's enum value; LDR adds only 1 for linear. For
            // example, Standard quality, HDR, linear, no dithering and tonemapper value 1 give 11,
            // while Mobile LDR linear gives 19.
            int pass = mobileMode ? 18 : 0;

            if (hdrMode)
            {
                pass += 2;
                pass += linearMode ? 8 : 0;
                pass += ApplyDithering ? 4 : 0;
                pass += (int)Tonemapper;
            }
            else
            {
                pass += linearMode ? 1 : 0;
            }
            return pass;
        }

        public void Render(RenderTexture source, RenderTexture destination, RenderBuffer depthBuffer)
        {
            CheckResources();

            material.SetFloat("_Exposure", Exposure);
            
            // The tonemapping curve constants are fixed here; only exposure and the linear white
            // point are adjustable fields.
            material.SetFloat("_ShoulderStrength", 0.22f);
            material.SetFloat("_LinearStrength", 0.3f);
            material.SetFloat("_LinearAngle", 0.1f);
            material.SetFloat("_ToeStrength", 0.2f);
            material.SetFloat("_ToeNumerator", 0.01f);
            material.SetFloat("_ToeDenominator", 0.3f);
            material.SetFloat("_LinearWhite", LinearWhitePoint);

            material.SetTexture("_RgbTex", LutTexture);                    

            int pass = ComputeShaderPass();

            Graphics.Blit(source, destination, material, pass);
        }
    }
}
