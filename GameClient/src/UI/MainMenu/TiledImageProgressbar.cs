/*
 * Shows progress as repeated copies of a tiled sprite by setting the image's width to the sprite
 * width times the count. For example, a 32-pixel sprite at 2.5 copies gives a width of 80. It
 * starts at zero.
 */
using UnityEngine;
using UnityEngine.UI;

namespace GameClient.UI.MainMenu
{
	public class TiledImageProgressbar
	{
		private Image image;

		public TiledImageProgressbar(Image image)
		{
			this.image = image;
			image.SetNativeSize();
			image.type = Image.Type.Tiled;

			Set(0);
		}

		public void Set(float copiesAmount)
		{
			image.rectTransform.sizeDelta = new Vector2(image.sprite.rect.width * copiesAmount,
				image.sprite.rect.height);
		}
	}
}
