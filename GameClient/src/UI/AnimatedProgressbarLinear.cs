/*
 * Maps fill progress onto a Scrollbar's size and stretches a DiffImage child by its right offset
 * to mark where the animation will end. The child RectTransforms are looked up by fixed paths
 * under Bg/FillZone when Start binds them.
 */
using UnityEngine;
using UnityEngine.UI;
using GameClient.UI.MainMenu;

namespace GameClient.UI
{
	public class AnimatedProgressbarLinear : AnimatedProgressbar 
	{
		#region Constants

		const int diffImageOffset = 25;

		#endregion

		#region inner

		Scrollbar scrollbar;
		RectTransform diffImageTransform;
		Image diffImage;
		RectTransform fillImageTransform;
		float maxFillImageWidth;

		#endregion

		#region Overrides of AnimatedProgressbar

		protected override void SetScrollbarSize (float size)
		{
			scrollbar.size = size;
		}

		protected override void BindScrollbar ()
		{
			scrollbar = GetComponent <Scrollbar>();
			SetScrollbarSize (1f);
			scrollbar.value = 0f;
		}

		protected override void BindDiffImage ()
		{
			// The fill zone width is read once here, so later resizes of the zone are not
			// reflected in the diff image.
			maxFillImageWidth = transform.FindChildComponent<RectTransform> ("Bg/FillZone/").rect.size.x;
			fillImageTransform = transform.FindChildComponent<RectTransform> ("Bg/FillZone/Fill");
			diffImageTransform = transform.FindChildComponent<RectTransform> ("Bg/FillZone/Fill/DiffImage");
			diffImage = diffImageTransform.GetComponent <Image> ();
		}

		protected override void DisableDiffImage ()
		{
			diffImageTransform.offsetMax = new Vector2 (0,
			                                                             diffImageTransform.offsetMax.y);
		}

		protected override void SetDiffImageColor (Color32 color)
		{
			diffImage.color = color;
		}

		protected override Color GetDiffImageColor ()
		{
			return diffImage.color;
		}

		protected override void SetDiffImageValues (float resultValue, Vector2 range)
		{
			if (resultValue < range.y)
			{
				// Example: range (100, 250), target 175 and width 200 give progress 0.5 and a
				// right offset of 100 + 25 = 125. A target at or past the range end uses the full
				// width.
				var progress = (resultValue - range.x) / (range.y - range.x);
				diffImageTransform.offsetMax = new Vector2 (maxFillImageWidth * progress + diffImageOffset, diffImageTransform.offsetMax.y);
			}
			else
			{
				diffImageTransform.offsetMax = new Vector2 (maxFillImageWidth, diffImageTransform.offsetMax.y);
			} 
		}

		#endregion
	}
}
