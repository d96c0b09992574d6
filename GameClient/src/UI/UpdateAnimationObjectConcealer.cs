/*
 * Runs code-driven show and hide animations by registering itself with an updatable observer. Each
 * tick it steps the subclass update until that reports completion, then raises OnShownUp or
 * OnHiddenDown and unregisters. SetUpdater must be called before Show or Hide; without an updater
 * the object is just activated or deactivated and no event fires. Calling Show during a hide, or
 * the reverse, flips the flags so the newer direction takes over.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace GameClient.UI
{
	public abstract class UpdateAnimationObjectConcealer : SimpleObjectConcealer, IUpdatable
	{
		#region ctor

		public UpdateAnimationObjectConcealer (GameObject gameObject) : base (gameObject)
		{
			OnShownUp = new Button.ButtonClickedEvent ();
			OnHiddenDown = new Button.ButtonClickedEvent ();
		}

		#endregion

		#region inner

		protected bool IsShowing { get; private set;  }
		protected bool IsHiding { get; private set;  }

		public Button.ButtonClickedEvent OnShownUp { get; set; }

		public Button.ButtonClickedEvent OnHiddenDown { get; set; }

		#endregion


		#region Implementation of SimpleObjectConcealer

		public override bool IsVisible 
		{
			get { return isVisible; }
		}
		 
		public override void Show()
		{
			isVisible = true;

			if (updater == null)
			{
				Debug.LogWarning ("Updater == null, so anim will not be played");
				gameObject.SetActive (true);
				return;
			}

			IsShowing = true;
			IsHiding = false;

			// Prepare runs before registering, so the first update already sees the targets and
			// the start pose.
			PrepareForShowAnimation();
			updater.AddObserver (this);
		}

		public override void Hide()
		{
			isVisible = false;

			if (updater == null)
			{
				Debug.LogWarning ("Updater == null, so anim will not be played");
				gameObject.SetActive (false);
				return;
			}

			IsShowing = false;
			IsHiding = true;

			PrepareForHideAnimation();
			updater.AddObserver (this);
		}

		#endregion

		#region Methods

		protected abstract bool UpdateShowAnimation();
		protected abstract bool UpdateHideAnimation();
		protected abstract void PrepareForShowAnimation();
		protected abstract void PrepareForHideAnimation();

		#endregion


		#region IUpdatable

		public void Update()
		{
			// Showing is checked first and returns, so only one direction advances per tick.
			if (IsShowing)
			{
				if (UpdateShowAnimation ()) {
					OnShownUp.Invoke ();
					IsShowing = false;
					updater.RemoveObserver (this);
				}
				
				return;
			}
			
			if (IsHiding) {
				if (UpdateHideAnimation ()) {
					OnHiddenDown.Invoke ();
					IsHiding = false;
					updater.RemoveObserver (this);
				}
			}
		}

		#endregion
		
		#region Updating logic

		public void SetUpdater(IObservable<IUpdatable> updater)
		{
			this.updater = updater;
		}

		#endregion

		#region inner

		private IObservable<IUpdatable> updater;
		private bool isVisible;

		#endregion  
	}
}
