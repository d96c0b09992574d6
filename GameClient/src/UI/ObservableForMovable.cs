/*
 * Mover base that is itself an observer of an updater. It registers in the constructor,
 * unregisters from any previous updater when swapped, and runs Notify on Update only while
 * MovementEnabled is true.
 */
namespace GameClient.UI
{
	// implements observable pattern 
	public abstract class ObservableForMovable : Observable<IMovable>, IUpdatable
	{
		private IObservable<IUpdatable> updater;

		public ObservableForMovable(IObservable<IUpdatable> updater)
		{
			SetUpdater(updater);
		}

		protected abstract void Notify();
		#region Im

		/// <summary>
		/// Defaults to false, so nothing moves until a caller sets it.
		/// </summary>
		public bool MovementEnabled { get; set; }

		public float Speed { get; set; }

		public virtual MovementDirection MovementDirection { get; set; }

		public void SetUpdater(IObservable<IUpdatable> updater)
		{
			if (this.updater != null)
			{
				this.updater.RemoveObserver(this);
			}
			this.updater = updater;
			updater.AddObserver(this);
		}

		public virtual void Update()
		{
			if (MovementEnabled)
			{
				Notify();
			}
		}
		#endregion
	}
}
