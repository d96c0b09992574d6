/*
 * Keeps one persistent UI canvas alive across scene loads and manages a loading-screen overlay
 * built from a prefab. Awake makes the newest component the shared instance, destroys the previous
 * instance's object, and shows the overlay at once. ShowLoadingScreen builds the overlay only if
 * none exists, and can set a title and show advice text. AddProgress adds to a running total held
 * in the fill's X scale, capped at 1. HideLoadingScreen destroys the overlay, so the next show
 * rebuilds it at zero progress. Every static member reads instance, so Awake must have run first.
 */
using System;
using GameClient.Audio;
using UnityEngine;
using UnityEngine.UI;

namespace GameClient.UI
{
	public class MainCanvas : MonoBehaviour
	{
		private static MainCanvas instance;
		private Canvas canvas;
		private Transform loadingScreenTransform;
		private Transform progressBar;
		private Transform progress;

		public static Canvas Canvas
		{
			get { return instance.canvas; }
		}

		public static void ShowLoadingScreen(string title = null, bool showAdvices = false)
		{
			if (!instance.loadingScreenTransform)
			{
				var resource = UnityEngine.Resources.Load<Transform>("Prefabs/UI/LoadingScreen");
				instance.loadingScreenTransform = Instantiate(resource);
				instance.loadingScreenTransform.name = resource.name;
				instance.loadingScreenTransform.transform.SetParent(instance.transform, false);
				instance.progressBar = instance.loadingScreenTransform.Find("ProgressBar*");
				instance.progress = instance.progressBar.Find("Progress*");
				// The fill starts at zero width, and AddProgress uses this X scale as its running
				// total.
				instance.progress.transform.localScale = new Vector3(0f, 1f, 1f);
			}

			if (title != null)
			{
				var titleTransform = instance.loadingScreenTransform.Find("ScreenImage*/Title*");
				titleTransform.gameObject.SetActive(true);
				titleTransform.Find("Text*").GetComponent<Text>().text = title;
			}

			if (showAdvices)
			{
				instance.loadingScreenTransform.Find("ScreenImage*/Advices*/Text*").gameObject.SetActive(true);
			}
		}

		public static void AddProgress(float progress)
		{
			// Before any overlay exists, or once it has been destroyed, the cached bar tests false
			// and the call is ignored.
			if (!instance.progressBar)
				return;

			if (!instance.progressBar.gameObject.activeSelf)
				instance.progressBar.gameObject.SetActive(true);

			// The new amount is added to the current fill. For example, a fill of 0.7 plus 0.5
			// gives 1.2, which logs an overflow of 0.2 and is clamped to 1.
			progress += instance.progress.localScale.x;

			if (progress > 1f)
			{
				Debug.LogWarning("Progress overflow: " + (progress - 1f));
				progress = 1f;
			}
			
			Debug.Log(progress);
			instance.progress.localScale = new Vector3(progress, 1f, 1f);
		}

		public static void HideLoadingScreen()
		{
			// After destruction the cached transforms test false, so AddProgress does nothing
			// until ShowLoadingScreen builds a new overlay.
			if (instance.loadingScreenTransform)
				Destroy(instance.loadingScreenTransform.gameObject);
		}

		private void Awake()
		{
			if (instance)
			{
				Destroy(instance.gameObject);
			}

			DontDestroyOnLoad(gameObject);
			instance = this;
			canvas = GetComponent<Canvas>();
			ShowLoadingScreen();
		}
	}
}
