/*
 * Switches two groups of concealers between an active and a not-active state. Entering Active
 * shows the active group and hides the other, and NotActive does the reverse. Subclasses fill the
 * two arrays from the given transform during construction. SetState takes the state as an int to
 * fit the multi-state interface, returns early on a repeat of the current state and logs unknown
 * values; a null array is simply skipped.
 */
using System;
using UnityEngine;

namespace GameClient.UI
{
	public abstract class ActivityStatesObject : IMultiStateObject
	{
		#region Abstract

		protected abstract void InitActiveObjectsConcealers(Transform transform);
		protected abstract void InitNotActiveObjectsConcealers(Transform transform);

		#endregion

		#region Implementation of IMultiStateObject

		/// <summary>
		/// Both abstract initializers run from this base constructor, before any derived
		/// constructor body, so overrides must not rely on fields that body sets.
		/// </summary>
		public ActivityStatesObject(Transform transform)
		{
			InitActiveObjectsConcealers(transform);
			InitNotActiveObjectsConcealers(transform);
		}

		public void SetState (int state)
		{
			// state starts at the enum's zero value, so a first call asking for that value returns
			// without showing or hiding anything.
			if (state == (int)this.state)
				return;

			switch (state) 
			{
				case (int)ActivityState.Active:
					SetActiveState();
					break;
				
				case (int)ActivityState.NotActive:
					SetNonActiveState();
					break;
				
				default:
					Debug.LogWarning ("ActivityStatesObject has not state " + state.ToString ());
					break;
			}
		}

		public int StatesAmount()
		{
			return Enum.GetValues(typeof(ActivityState)).Length;
		}

		public virtual int GetCurrentState ()
		{
			return (int)state;
		}

		protected IObjectConcealer[] activeObjectsConcealers;
		protected IObjectConcealer[] notActiveObjectsConcealers;
		protected ActivityState state;

		void SetActiveState ()
		{
			state = ActivityState.Active;
			if (activeObjectsConcealers != null)
			{
				for (int i = 0; i < activeObjectsConcealers.Length; ++i)
					activeObjectsConcealers[i].Show();
			}

			if (notActiveObjectsConcealers != null)
			{
				for (int i = 0; i < notActiveObjectsConcealers.Length; ++i)
					notActiveObjectsConcealers[i].Hide();
			}
		}

		void SetNonActiveState ()
		{
			state = ActivityState.NotActive;
			if (activeObjectsConcealers != null)
			{
				for (int i = 0; i < activeObjectsConcealers.Length; ++i)
					activeObjectsConcealers[i].Hide();
			}

			if (notActiveObjectsConcealers != null)
			{
				for (int i = 0; i < notActiveObjectsConcealers.Length; ++i)
					notActiveObjectsConcealers[i].Show();
			}
		}

		#endregion
	}
}
