/*
 * Wraps the minimap RawImage: exposes its texture, turns it on and off, and passes pivot, scale
 * and rotation to its material's shader.
 */
using UnityEngine;
using UnityEngine.UI;

namespace GameClient.UI.HUD
{
    [ExecuteInEditMode]
    [RequireComponent(typeof(RawImage))]
    public class MiniMapImage : MonoBehaviour
    {
        /// <summary>
        /// Static and set in OnEnable, so every instance and the static methods act on the most
        /// recently enabled image.
        /// </summary>
        private static RawImage rawImage;

        public Texture Map
        {
            get { return rawImage.texture; }

            set { rawImage.texture = value; }
        }

        public static void SetDisabled()
        {
            rawImage.enabled = false;
        }

        public static void SetEnabled()
        {
            rawImage.enabled = true;
        }

        private void OnEnable()
        {
            rawImage = GetComponent<RawImage>();
        }

        public void SetTransform(Vector2 pivot, Vector2 scale, float angle)
        {
            float radAngle = angle * Mathf.Deg2Rad;
            float sin = Mathf.Sin(radAngle);
            float cos = Mathf.Cos(radAngle);

            rawImage.material.SetVector("_PivotScale", new Vector4(pivot.x, pivot.y, scale.x, scale.y));
            // A 2×2 rotation matrix packed row by row; at 90° it is about (0, 1, -1, 0).
            rawImage.material.SetVector("_Rotation", new Vector4(cos, sin, -sin, cos));
        }
    }
}
