/*
 * Shows an item icon on a UI Image. The sprite is loaded from Resources at a path built from the
 * item name and resource type. The Image stays transparent until a sprite is found. The
 * AspectRatioFitter then gets the sprite's width-to-height ratio, so a 200×100 sprite gives 2.
 * HideIcon clears the sprite and makes the Image transparent again.
 */
using Common.Debug;
using GameClient.Resources;
using UnityEngine;
using UnityEngine.UI;

namespace GameClient.UI.MainMenu
{
    [RequireComponent(typeof(Image), typeof(AspectRatioFitter))]
    public class DownloadableIcon : MonoBehaviour
    {
        public Color Color = Color.white;
		public Material Material
		{
			get { return image.material; }
			set { image.material = value; }
		}

		private AspectRatioFitter aspectRatioFitter;
        private Image image;

        private Coroutine downloadingTimerCoroutine;

        public void Awake()
        {
            aspectRatioFitter = gameObject.GetComponent<AspectRatioFitter>();
            image = gameObject.GetComponent<Image>();
            // Alpha 0 keeps the empty Image invisible until ShowItemImage assigns a sprite and the
            // Color field.
            image.color = new Color32(255, 255, 255, 0);
            image.raycastTarget = false;
        }
        
		public void DownloadIcon(BaseItemInfo item)
        {
            if (item == null)
            {
                UnityEngine.Debug.LogWarning("Item == null! Can not download an icon");
                return;
            }
            DownloadIcon(item.Name, item.ResourceType);
        }

        public void DownloadIcon(string itemName, ResourceType resourceType)
        {
            // Calling Awake here covers a DownloadIcon call made before Unity has woken this
            // component, while the cached components are still null.
            if (aspectRatioFitter == null)
            {
                Awake();
            }

            // A null or empty name does nothing, so the previous sprite stays in place.
            if (! string.IsNullOrEmpty(itemName))
            {
                string resourcePath = ResourceUtility.GetPathForResource(itemName, resourceType, ResourceFormat.Png);
                var iconTexture = UnityEngine.Resources.Load<Sprite>(resourcePath);

                if (iconTexture == null)
                {
                    ClientMonitor.logger.Error(LogTag.USER_INTERFACE, "Could not load "+ resourcePath);
                    UnityEngine.Debug.LogError("Could not load "+ resourcePath);
                }
                else
                {
                    ShowItemImage(iconTexture);
                }
            }
        }

        public void HideIcon()
        {
            image.sprite = null;
            image.color = new Color32(255, 255, 255, 0);
        }

        private void ShowItemImage(Sprite iconTexture)
        {
            float aspectRatio = (float) iconTexture.rect.width/iconTexture.rect.height;
            aspectRatioFitter.aspectRatio = aspectRatio;

            image.sprite = iconTexture;
            image.color = Color;
        }
    }
}
