/*
 * The same add-once observer list as Observable, on a MonoBehaviour, with Notify left for
 * subclasses to define and call.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GameClient.UI
{
	public abstract class ObservableMonoBehaviour<T> : MonoBehaviour, IObservable<T>
	{
		protected List<T> observers = new List<T>();

		protected abstract void Notify();

		public virtual void AddObserver(T observer)
		{
			if (observers.Contains(observer))
			{
				return;
			}
			observers.Add(observer);
		}

		public virtual void RemoveObserver(T observer)
		{
			observers.Remove(observer);
		}
	}
}
