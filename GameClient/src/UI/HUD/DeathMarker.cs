/*
 * Fades a death-marker image in and out over its life and keeps it over a world position on
 * screen. LateUpdate adds scaled frame time and, once lifeTime has passed, asks the owning
 * PlayerNickManager to remove the marker by Id. Until then it projects Position through the local
 * avatar camera.
 */
using GameClient.Managers.Game;
using UnityEngine;
using UnityEngine.UI;

namespace GameClient.UI.HUD
{
    public class DeathMarker : MonoBehaviour
    {
        public AvatarManager AvatarManager;

        public const float lifeTime = 5f;
        public const float showHideTime = 1f;
        private Image image;
        public RectTransform rectTransform;

        private float time;
        private float invShowHideTime;

        public ulong Id { get; set; }

        public PlayerNickManager Manager { private get; set; }

        public Vector3 Position { get; set; }

        private void Awake()
        {
            invShowHideTime = 1.0f/showHideTime;
            image = GetComponent<Image>();
            rectTransform = GetComponent<RectTransform>();
        }

        void LateUpdate()
        {
            time += Time.deltaTime;
            if (time > lifeTime)
            {
                Manager.RemoveDeathMarker(Id);
                return;
            }

            if (time < showHideTime)
            {
                // Fades in over the first showHideTime seconds and out over the last; e.g. at 4.5
                // s the alpha is (5 - 4.5) * 1 = 0.5.
                image.color = new Color(1.0f, 1.0f, 1.0f, time*invShowHideTime);
            }
            else if (time > lifeTime - showHideTime)
            {
                image.color = new Color(1.0f, 1.0f, 1.0f, (lifeTime - time)*invShowHideTime);
            }
            else if (image.color.a < 1.0f)
            {
                image.color = Color.white;
            }

            var localAvatarCamera = AvatarManager.LocalAvatarCamera;
            if (localAvatarCamera != null)
            {
                // A negative dot product means Position lies behind the camera, so the image is
                // hidden, although its screen position is still updated.
                var isObjectBehindCamera = Vector3.Dot(localAvatarCamera.transform.forward, Position - localAvatarCamera.transform.position) < 0f;
                image.enabled = !isObjectBehindCamera;
                rectTransform.position = localAvatarCamera.WorldToScreenPoint(Position);
            }
        }
    }
}
