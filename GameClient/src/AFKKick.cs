/*
 * Sends an idle player from a running match to the main menu. Each frame the deadline restarts
 * while there is no match, debug stats are shown, or the match is finished; otherwise, once it
 * passes, a static flag is set, an analytics event is sent and the menu scene loads. In the last
 * seconds a localized countdown window is shown, and mouse movement or a key press pushes the
 * deadline back.
 */
using GameClient.Analytics;
using GameClient.UI.HUD;
using UnityEngine;

namespace GameClient
{
	public class AFKKick : MonoBehaviour
	{
		/// <summary>
		/// Seconds, since the deadline is compared with Time.time.
		/// </summary>
		private float idleTime = 300000;
		private float warningTime = 5;
		private float kickTime;
		public static bool kickForBeingIdle;

// Use this for initialization
		private void Awake()
		{
			kickTime = Time.time + idleTime;
		}

// Update is called once per frame
		private void Update()
		{
			if (kickForBeingIdle)
				return;
			if (GameMatch.instance == null ||
			    GameClient.Managers.GuiManager.Instance != null && GameClient.Managers.GuiManager.Instance.ShowDbgStats ||
			    GameMatch.instance.IsFinished())
			{
				kickTime = Time.time + idleTime;
				return;
			}

			if (kickTime <= Time.time)
			{
				// Never cleared here, so every later Update returns at the top.
				kickForBeingIdle = true;

				ClientAnalytics.instance.SendEvent(new GameEvent("matchFinish")
					.AddParam("reason", "afk")
					.AddParam("duration", GameMatch.instance.GetMatchSeconds()));

				Loaders.SceneLoader.LoadScene("MainMenu", Loaders.SceneLoader.SceneType.MainMenu);
			}
			else
			{
				var timeuntilKick = kickTime - Time.time;
				if (timeuntilKick <= warningTime)
				{
					KickWindow.Enable();
					var timeInt = (int)timeuntilKick;
					var lastDigit = timeInt % 10;
					// True for 11–19; e.g. 12 gives 12 - 2 = 10, so the same key as 0 and 5+ is
					// used instead of the 2–4 form.
					var isSpecial = ((timeInt % 100) - lastDigit == 10);
					var kickText = LocalizationManager.instance.GetLocalizedValue("KickWarning");
					string sec;
					switch (lastDigit)
					{
						case 1:
							if (isSpecial)
								sec = LocalizationManager.instance.GetLocalizedValue("Секунд");
							else
								sec = LocalizationManager.instance.GetLocalizedValue("Секунду");
							break;

						case 2:
						case 3:
						case 4:
							if (isSpecial)
								sec = LocalizationManager.instance.GetLocalizedValue("Секунд");
							else
								sec = LocalizationManager.instance.GetLocalizedValue("Секунды");
							break;

						default:
							sec = LocalizationManager.instance.GetLocalizedValue("Секунд");
							break;
					}

					KickWindow.SetText($"{kickText} {timeInt} {sec}");
				}
				else
				{
					KickWindow.Disable();
				}
			}

			var axisX = Input.GetAxis("Mouse X");
			var axisY = Input.GetAxis("Mouse Y");
			if (Mathf.Abs(axisX) > 1 || Mathf.Abs(axisY) > 1 || Input.anyKeyDown)
			{
				kickTime = Time.time + idleTime;
			}
		}
	}
}
