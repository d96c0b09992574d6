/*
 * Counts a Text label from one integer to another with an eased per-frame lerp. Each value is
 * wrapped in a prefix and postfix, and a UI sound can play whenever the rounded number changes.
 * When the object has an Animation component, the text starts transparent in Awake and the show
 * and hide clips control visibility; without one, alpha is set directly to 1 or 0.
 */
using UnityEngine;
using System.Collections;
using System;
using UnityEngine.UI;
using GameClient.UI.MainMenu;
using GameClient.Audio;

namespace GameClient.UI
{
	
	[RequireComponent(typeof(Text))] 
	public sealed class AnimatedDigitsText : MonoBehaviour 
	{ 
		#region inner

		private string prefix = string.Empty;
		private string postfix = string.Empty;

		public float	speedMultiplier	= 2f;
		public Action	onLerpFinish;
		
		Animation		anim;
		Text			text;
		
		public bool useSound;
		public MainMenuSoundNames.SoundType soundType;

		/// <summary>
		/// Assumes both the Animation component and its show clip exist; reading this otherwise
		/// fails.
		/// </summary>
		public float SpawnAnimLength
		{
			get
			{
				return anim[CommonAnimations.ShowGraphic.ToString()].length;
			}
		}

		public void PlayLerpTextAnimation(int startValue, int resultValue)
		{
			if (anim != null)
			{
				if (anim[CommonAnimations.ShowGraphic.ToString()] != null)
				{
					anim.PlayQueued(CommonAnimations.ShowGraphic.ToString(), QueueMode.CompleteOthers);
				} 
			}
			LerpText (startValue, resultValue);
		}

		public void PlaySpawnAnimation()
		{
			if (anim != null)
			{
				if (anim[CommonAnimations.ShowGraphic.ToString()] != null)
				{
					anim.PlayQueued(CommonAnimations.ShowGraphic.ToString(), QueueMode.CompleteOthers);
					return;
				} 
			}

			text.color = new Color (text.color.r, text.color.g, text.color.b, 1f);
		}

		public void Hide(bool playAnim)
		{
			if (playAnim && anim != null)
			{
				if (anim[CommonAnimations.ShowGraphic.ToString()] != null)
				{
					anim.PlayQueued(CommonAnimations.HideGraphic.ToString(), QueueMode.CompleteOthers);
					return;
				}
			}

			text.color = new Color (text.color.r, text.color.g, text.color.b, 0f);
		}

		/// <summary>
		/// Only the label text and prefix change here; a postfix from an earlier three-argument
		/// call stays in effect for later counting.
		/// </summary>
		public void Set(string prefix, string text)
		{
			this.text.text = text;
			this.prefix = prefix;
		}

		public void Set (string prefix, string postfix, string text)
		{
			Set(prefix, text);
			this.postfix = postfix;
		}

		public Color Color
		{
			get
			{
				return text.color;
			}

			set
			{
				text.color = value;
			}
		}

		#endregion

		#region Unity interface

		void Awake()
		{
			anim = GetComponent<Animation>();
			text = GetComponent<Text>();

			if (anim != null)
			{
				text.color = new Color (text.color.r, text.color.g, text.color.b, 0f);
			}
		}

		private void LerpText(int startValue, int endValue)
		{
			StartCoroutine(LerpTextIEnumerator(startValue, endValue));
		}

		/// <summary>
		/// Uses unscaled time, so counting continues while the game's time scale is zero. Example:
		/// 0 to 100 with multiplier 2 and a 0.016 s frame gives t = 0.032, so the first value is
		/// 3.2, shown as 3. Because lerp only approaches the end, the loop normally exits through
		/// the rounded-match branch once within 0.5 of it.
		/// </summary>
		IEnumerator LerpTextIEnumerator (int startValue, int endValue)
		{
			var currentValue = (float)startValue;
			do
			{
				var previousValueInt = Mathf.RoundToInt(currentValue);
				currentValue = Mathf.Lerp (currentValue, endValue, Time.unscaledDeltaTime * speedMultiplier);
				var resultValueInt = Mathf.RoundToInt (currentValue);

				if(useSound && previousValueInt != resultValueInt)
				{
					AudioManager.PlayUISound(MainMenuSoundNames.GetSoundName(soundType));
				}

				text.text = string.Format("{0}{1}{2}",prefix,resultValueInt.ToString(),postfix);
				// Exits as soon as the rounded value arrives, so the fallback text is
				// skipped on that route.
				if (resultValueInt == endValue)
				{
					if (onLerpFinish != null)
					{
						onLerpFinish.Invoke();
					}
					yield break;
				}

				yield return new WaitForEndOfFrame();

			} while (!currentValue.Equals(endValue));

			text.text = endValue.ToString();

			if (onLerpFinish != null)
			{
				onLerpFinish.Invoke();
			}
		} 

		#endregion
	}
}
