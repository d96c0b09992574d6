/*
 * Animates a segmented progress bar from one value to another. borders splits the value axis into
 * ranges, and the scrollbar shows progress within the current range. A coroutine eases the value
 * each unscaled frame, re-resolves the range when the value crosses a border, calls onBorderSwitch
 * and redraws a diff image marking the target. Subclasses supply the scrollbar and the diff image,
 * which Start binds, so ShowFillAnim and Set need Start to have run first.
 */
using System;
using System.Collections;
using UnityEngine;

namespace GameClient.UI
{
	public abstract class AnimatedProgressbar : MonoBehaviour
	{
		public float fillSpeedMultiplier = 2f;
		private bool pause;

		#region Abstract

		protected abstract void SetScrollbarSize (float size);
		protected abstract void BindScrollbar ();
		protected abstract void BindDiffImage ();
		protected abstract void DisableDiffImage ();
		protected abstract void SetDiffImageColor (Color32 color);
		protected abstract Color GetDiffImageColor ();
		protected abstract void SetDiffImageValues (float resultValue, Vector2 range);

		#endregion

		#region API

		public void ShowFillAnim (float startValue, float resultValue, Action<float> onBorderSwitch, float[] borders)
		{
			// Only one fill runs at a time. The flag set by PauseFillAnimation is not cleared
			// here, so a paused bar stays paused for the new fill.
			StopAllCoroutines ();
			StartCoroutine (LerpScrollbarIEnumerator (startValue, resultValue, onBorderSwitch, borders));
		}
		public void PauseFillAnimation()
		{
			pause = true;
		}

		public void ContinueFillAnimation()
		{
			pause = false;
		}

		public void Set (float value, float[] borders)
		{
			// Example: borders {0, 100, 250} and value 150 give range (100, 250) and size (150 -
			// 100) / 150 = 0.33. A value at or past the last border gets a zero-width range, so
			// size 1 stands in to avoid dividing by zero.
			var range = DefineBoundaries (value, borders);
			var rangeSize = range.y - range.x;
			if (rangeSize == 0)
				rangeSize = 1;
			SetScrollbarSize ((value - range.x) / rangeSize);
			DisableDiffImage ();
		}

		#endregion

		#region Unity interface

		protected void Start ()
		{
			BindDiffImage ();
			BindScrollbar ();
		}

		#endregion


		#region Methods

		IEnumerator LerpScrollbarIEnumerator (float currentValue, float resultValue, Action<float> onBorderSwitch, float[] borders)
		{
			var range = DefineBoundaries (currentValue, borders);

			var rangeSize = range.y - range.x;
			if (rangeSize == 0)
				rangeSize = 1;

			// The snap distance is 0.1% of the full change, e.g. 0.2 for 0 to 200, because the
			// lerp never reaches the end exactly.
			float remainingValueLimit = Mathf.Abs (currentValue - resultValue) * 0.001f;

			//set the diffImage parameters
			SetDiffImageColor (Color.white);			
			
			//switch between changing
			if (currentValue <= resultValue)
			{
				SetDiffImageValues (resultValue, range);

				do 
				{
					if (pause == false)
					{
						currentValue = Mathf.Lerp (currentValue, resultValue, Time.unscaledDeltaTime * fillSpeedMultiplier);
						if (Mathf.Abs (currentValue - resultValue) < remainingValueLimit)
							currentValue = resultValue;

						//if boundaries limit is overtaken
						if (currentValue >= range.y && range.x < range.y)
						{
							// A zero-width result means the value has passed the last border. In
							// that case the old range is kept, so the scrollbar still has a real
							// span.
							var tempRange = DefineBoundaries (currentValue, borders);
							if (tempRange.x != tempRange.y)
							{
								range = tempRange;
							}

							rangeSize = range.y - range.x;
							if (rangeSize == 0)
								rangeSize = 1;

							if (onBorderSwitch != null)
							{
								onBorderSwitch.Invoke (currentValue);
							}

							SetDiffImageValues (resultValue, range);
						}

						//set scrollbar's size
						SetScrollbarSize ((currentValue - range.x) / rangeSize);

						//set the diffImage color
						var progress = currentValue / (float)resultValue;
						// Alpha is 1 - 10p² + 9p. It equals 1 at p = 0 and p = 0.9, is above 1 in
						// between (those values are skipped by the check), and falls to 0 at p =
						// 1. The diff image therefore fades over the last tenth of the approach.
						var alpha = (float)(1f - 10f * progress * progress + 9f * progress);
						var color = GetDiffImageColor();
						if(alpha <= 1f)
						{
							SetDiffImageColor (new Color (color.r, color.g, color.b, alpha));
						}
					}
					yield return null;

				} while (currentValue < resultValue);
			}
			else
			{
				do 
				{
					if (pause == false)
					{
						currentValue = Mathf.Lerp (currentValue, resultValue, Time.unscaledDeltaTime * fillSpeedMultiplier);
						if (Mathf.Abs (currentValue - resultValue) < remainingValueLimit)
							currentValue = resultValue;
						
						//if boundaries limit is overtaken
						if (currentValue <= range.x && (range.x < range.y || currentValue < range.x))
						{
							// Moving down, a zero-width range above the last border is left once
							// the value drops strictly below it. For example, 300 to 200 with
							// borders {0, 100, 250} switches from (250, 250) to (100, 250).
							var tempRange = DefineBoundaries (currentValue, borders);
							if (tempRange.x != tempRange.y)
							{
								range = tempRange;
							}

							rangeSize = range.y - range.x;
							if (rangeSize == 0)
								rangeSize = 1;
							
							if (onBorderSwitch != null)
								onBorderSwitch.Invoke (currentValue);
						}
						
						//set scrollbar's size
						SetScrollbarSize ((currentValue - range.x) / rangeSize);

						//set the diffImage color
						var progress = currentValue / (float)resultValue;
						var alpha = (float)(1f - 10f * progress * progress + 9f * progress);
						var color = GetDiffImageColor();
						if(alpha <= 1f)
						{
							SetDiffImageColor (new Color (color.r, color.g, color.b, alpha));
						}
					}						
					yield return null;
					
				} while (currentValue > resultValue);
			}
		}

		/// <summary>
		/// Needs at least one border, in ascending order. A value below the first border gets
		/// (value, first border), and a value at or above the last border gets a zero-width range
		/// at the last border.
		/// </summary>
		Vector2 DefineBoundaries (float currentVal, float[] borders)
		{
			for (int i = 0; i < borders.Length - 1; ++i)
			{
				if (currentVal >= borders [i] && currentVal < borders[i + 1]) 
				{
					return new Vector2 (borders [i], borders [i + 1]);
				}
			}

			//for value less than the first border
			if (currentVal < borders [0]) 
			{
				return new Vector2 (currentVal, borders [0]);
			}
			//for value more than the last border
			return new Vector2 (borders [borders.Length - 1], borders [borders.Length - 1]);
		}

		#endregion
	}
}
