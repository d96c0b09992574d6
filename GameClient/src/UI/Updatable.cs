/*
 * Base for objects that receive Update calls from an observable updater. SetUpdater leaves any
 * previous updater before joining the new one, so the object is registered with at most one. A
 * null updater throws after the old one has already been left.
 */
namespace GameClient.UI
{
	public abstract class Updatable : IUpdatable
	{
		protected IObservable<IUpdatable> updater;

		public abstract void Update();

		public Updatable()
		{

		}

		public Updatable(IObservable<IUpdatable> updater)
		{
			SetUpdater(updater);
		}

		public void SetUpdater(IObservable<IUpdatable> updater)
		{
			if (this.updater != null)
			{
				this.updater.RemoveObserver(this);
			}
			this.updater = updater;
			updater.AddObserver(this);
		}
	}
}
