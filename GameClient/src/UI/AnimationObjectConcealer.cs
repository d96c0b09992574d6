/*
 * Shows and hides an object by playing Show and Hide clips on an Animation component it adds. If
 * either clip cannot be obtained, it falls back to toggling the object active. Each clip gets an
 * event at its end that calls a finalizer method by name, which raises the events registered
 * through the listener methods. Visibility is recorded as soon as Show or Hide is called, not when
 * the clip ends.
 */
using System;
using UnityEngine;
using UnityEngine.Events;

namespace GameClient.UI
{
	public abstract class AnimationObjectConcealer : SimpleObjectConcealer
	{
		#region Constants

		const string SHOW_ANIM_NAME = "Show";
		const string HIDE_ANIM_NAME = "Hide";

		#endregion 


		#region inner

		Animation animation;
		bool isVisible;
		bool clipsDownloaded;
		AnimatedConcealerFinalizer finalizer;

		#endregion

		#region Abstract

		protected abstract AnimationClip DownloadHideAnimation ();
		protected abstract AnimationClip DownloadShowAnimation ();
	
		#endregion

		#region Constructor

		/// <summary>
		/// The abstract download methods run from this base constructor, before any derived
		/// constructor body, so overrides cannot rely on state that body sets.
		/// </summary>
		public AnimationObjectConcealer (GameObject gameObject) : base (gameObject)
		{
			AttachAnimation ();

			var showClip = DownloadShowAnimation ();
			var hideClip = DownloadHideAnimation ();

			if (showClip == null)
			{
				Debug.LogWarning ("Failed to download show animation clip");
				return;
			}

			if (hideClip == null)
			{
				Debug.LogWarning ("Failed to download hide animation clip");
				return;
			}

			clipsDownloaded = true;

			animation.AddClip (showClip, SHOW_ANIM_NAME);
			animation.AddClip (hideClip, HIDE_ANIM_NAME);

			SetAnimationEvents();

			// The finalizer stays null when clips failed, so listener methods then do nothing.
			finalizer = gameObject.AddComponent<AnimatedConcealerFinalizer> ();
		}

		#endregion

		#region Implementation of SimpleObjectConcealer

		public override bool IsVisible
		{
			get
			{
				return isVisible;
			}
		}

		public override void Show()
		{
			if (clipsDownloaded)
			{
				// CompleteOthers waits for any playing clip, such as an unfinished Hide, to end
				// before Show starts.
				animation.PlayQueued (SHOW_ANIM_NAME, QueueMode.CompleteOthers);
			}
			else
			{
				gameObject.SetActive (true);
			}
			
			isVisible = true;
		}

		public override void Hide()
		{
			if (clipsDownloaded)
			{
				animation.PlayQueued (HIDE_ANIM_NAME, QueueMode.CompleteOthers);
			}
			else
			{
				gameObject.SetActive (false);
			}
			
			isVisible = false;
		}

		#endregion

		#region Methods

		public void AddOnShownUpListener (Action action)
		{
			if (action != null && finalizer != null)
				finalizer.onShownUp.AddListener (action.Invoke);
		}

		public void RemoveOnShownUpListener (Action action)
		{
			if (action != null && finalizer != null)
				finalizer.onShownUp.RemoveListener (action.Invoke);
		}

		public void AddOnHiddenDownListener (Action action)
		{
			if (action != null && finalizer != null)
				finalizer.onHiddenDown.AddListener (action.Invoke);
		}

		public void RemoveOnHiddenDownListener (Action action)
		{
			if (action != null && finalizer != null)
				finalizer.onHiddenDown.RemoveListener (action.Invoke);
		}

		#endregion
		void SetAnimationEvents()
		{
			AnimationClip clip = animation.GetClip (SHOW_ANIM_NAME);
			AnimationEvent evnt = new AnimationEvent ();
			evnt.functionName = "FinalizeShowAnimation";
			// Placing the event at clip.length fires it at the clip's end. The Animation component
			// sends the event to scripts on the same object, which reaches the finalizer added in
			// the constructor.
			evnt.time = clip.length;
			clip.AddEvent (evnt);
			
			clip = animation.GetClip (HIDE_ANIM_NAME);
			evnt = new AnimationEvent ();
			evnt.functionName = "FinalizeHideAnimation";
			evnt.time = clip.length;
			clip.AddEvent (evnt);
		}

		void AttachAnimation()
		{
			animation = gameObject.AddComponent<Animation>();
			animation.playAutomatically = false;
		}
	}
}
