/*
 * An observable that is itself an IUpdatable and stays registered with an upstream updater only
 * while it has observers of its own. The first AddObserver subscribes it upstream, and removing
 * the last observer unsubscribes it. SetUpdater leaves the old updater and joins the new one only
 * if observers already exist.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GameClient.UI.MainMenu
{
	public class ConfigurableUpdater : Observable<IUpdatable>, IUpdatable
	{
		private IObservable<IUpdatable> updater;

		public float UpdateInterval { get; set; }

		protected float time;

		public ConfigurableUpdater(IObservable<IUpdatable> updater)
		{
			// Nothing is subscribed here; that waits until the first observer is added.
			this.updater = updater;
		}

		public void SetUpdater(IObservable<IUpdatable> updater)
		{
			if (this.updater != null)
			{
				this.updater.RemoveObserver(this);
			}
			this.updater = updater;

			// With a null updater or no observers it stays unsubscribed until AddObserver runs.
			if (updater == null || observers.Count == 0)
			{
				return;
			}
			updater.AddObserver(this);
		}

		public void Update()
		{
		}

		public override void AddObserver(IUpdatable observer)
		{
			// Null and duplicate observers are ignored, so the count reaches 1 only for the first
			// real observer.
			if (!observers.Contains(observer) && observer != null)
			{
				observers.Add(observer);

				if (updater == null)
				{
					return;
				}
				if (observers.Count == 1)
				{
					updater.AddObserver(this);
				}
			}
		}

		public override void RemoveObserver(IUpdatable observer)
		{
			if (observers != null)
			{
				observers.Remove(observer);
			}

			if (updater == null)
			{
				return;
			}
			if (observers.Count == 0)
			{
				updater.RemoveObserver(this);
			}
		}
	}
}
