/*
 * Slides a RectTransform in from one width to its left while fading a CanvasGroup in, and slides
 * it back out while fading to zero. The Prepare methods store the target position, alpha and
 * raycast flag and place the start position. Each update then lerps x and alpha toward those
 * targets; once x is within 1% of the width it snaps to the targets and reports completion to the
 * base class. The group stops receiving raycasts while moving and only gets them back when a show
 * finishes.
 */
using UnityEngine;
using UnityEngine.UI;

namespace GameClient.UI
{
	public class AlphaRotateConcealer : UpdateAnimationObjectConcealer
	{
		#region inner

		public float Speed { get; set; }

		#endregion

		#region Constructor

		/// <summary>
		/// rectTransform must be set before SetDefaultParams and SetFault, which capture its
		/// current position, rotation and width as the resting pose.
		/// </summary>
		public AlphaRotateConcealer (GameObject gameObject) : base (gameObject)
		{
			rectTransform = gameObject.GetComponent<RectTransform> ();
			SetDefaultParams();
			SetFault ();
			canvasGroup = gameObject.AddComponent<CanvasGroup>();
		}

		#endregion

		#region Implementation of UpdateAnimationObjectConcealer

		protected override void PrepareForShowAnimation()
		{
			canvasGroup.blocksRaycasts = false;

			animationCompleted = false;
			finalAnchoredPosition = defaultAnchoredPosition;
			finalRotation = defaultRotation;
			finalBlocksRaycasts = true;
			finalAlpha = 1f;

			SetPositionAndRotation (GetShowStartPosition(), GetShowStartRotation());
		}

		protected override void PrepareForHideAnimation()
		{
			canvasGroup.blocksRaycasts = false;

			animationCompleted = false;
			finalAnchoredPosition = GetHideFinalAnchoredPosition();
			finalRotation = GetHideFinalRotation();
			finalBlocksRaycasts = false;
			finalAlpha = 0f;

			SetPositionAndRotation (GetHideStartPosition(), GetHideStartRotation());
		}

		protected override bool UpdateHideAnimation()
		{
			// Hide and show share one update because both just chase whatever final values the
			// matching Prepare call stored.
			return UpdateShowAnimation();
		}

		protected override bool UpdateShowAnimation()
		{
			Vector2 anchoredPosition = GetNextAnchoredPosition ();

			// On the completing frame the computed position is discarded, and the stored final
			// position, alpha and raycast flag are applied exactly.
			if (animationCompleted)
			{
				SetPositionAndRotation (finalAnchoredPosition, finalRotation);
				canvasGroup.blocksRaycasts = finalBlocksRaycasts;
				canvasGroup.alpha = finalAlpha;
				return true;
			}
			else
			{
				SetPositionAndRotation (anchoredPosition, GetNextRotation());
				canvasGroup.alpha = GetNextAlpha ();
				return false;
			}
		}

		#endregion

		#region Methods

		Vector2 GetShowStartPosition()
		{
			// Starting from rest begins one width to the left, e.g. default x 0 and width 300
			// start at -300. Otherwise, a show that interrupts a hide continues from wherever the
			// panel currently is.
			if (rectTransform.anchoredPosition == defaultAnchoredPosition)
				return new Vector2 (defaultAnchoredPosition.x - rectTransform.rect.width, defaultAnchoredPosition.y);
			else
				return rectTransform.anchoredPosition;
		}

		Vector3 GetHideStartPosition()
		{
			return rectTransform.anchoredPosition;
		}

		Vector2 GetHideFinalAnchoredPosition()
		{
			return new Vector2 (defaultAnchoredPosition.x - rectTransform.rect.width, rectTransform.anchoredPosition.y);
		}

		Quaternion GetHideFinalRotation()
		{
			return new Quaternion (0f, 90f, 0f, 0f);
		}

		Quaternion GetShowStartRotation()
		{
			if (rectTransform.localRotation == defaultRotation)
				return new Quaternion (0f, 90f, 0f, 1f);
			else
				return rectTransform.localRotation;
		}

		Quaternion GetHideStartRotation()
		{
			return rectTransform.localRotation;
		}

		Vector2 GetNextAnchoredPosition()
		{
			// Lerp with t = Speed * deltaTime moves a fixed share of the remaining gap each frame;
			// Speed 2 at 60 fps closes about 3.3% per frame. It therefore never lands exactly,
			// which is why the tolerance check is needed.
			float x = Mathf.Lerp (rectTransform.anchoredPosition.x, finalAnchoredPosition.x, Speed * Time.deltaTime);
			if (Mathf.Abs (x - finalAnchoredPosition.x) < positionFault)
			{
				x = defaultAnchoredPosition.x;
				animationCompleted = true;
			}

			return new Vector2 (x, rectTransform.anchoredPosition.y);
		}

		Quaternion GetNextRotation()
		{
			return new Quaternion ();
		}

		float GetNextAlpha()
		{
			return Mathf.Lerp (canvasGroup.alpha, finalAlpha, Speed * Time.deltaTime);
		}

		void SetDefaultParams()
		{
			Speed = 2f;
			defaultAnchoredPosition = rectTransform.anchoredPosition;
			defaultRotation = rectTransform.localRotation;
		}

		void SetFault()
		{
			// The tolerance is 1% of the width, e.g. 3 units for a 300-wide panel.
			positionFault = rectTransform.rect.width * 0.01f;
		}

		void SetPositionAndRotation (Vector2 anchoredPosition, Quaternion rotation)
		{
			rectTransform.anchoredPosition = anchoredPosition;
		}

		bool finalBlocksRaycasts;
		
		Vector2 defaultAnchoredPosition;
		Quaternion defaultRotation;
		RectTransform rectTransform; 
		Vector2 finalAnchoredPosition;
		Quaternion finalRotation;
		float finalAlpha;
		bool animationCompleted;
		float positionFault;

		CanvasGroup canvasGroup;
		
		#endregion
	}
}
