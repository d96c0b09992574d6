/*
 * Keeps an ordered list of observers for subclasses to notify. Each object is added only once, and
 * removing one that is absent does nothing.
 */
using System.Collections.Generic;

namespace GameClient.UI
{
	// Implements the simple observer pattern
	public abstract class Observable<T> : IObservable<T>
	{
		protected List<T> observers = new List<T>();

		#region Implementation of interface methods
		public virtual void AddObserver(T observer)
		{
			if (!observers.Contains(observer))
			{
				observers.Add(observer);
			}
		}

		public virtual void RemoveObserver(T observer)
		{
			observers.Remove(observer);
		}
		#endregion
	}
}
