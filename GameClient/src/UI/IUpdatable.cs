/*
 * Contract for objects ticked through Update and handed the observable updater they register with.
 */
namespace GameClient.UI
{
    public interface IUpdatable
    {
        void Update();
        void SetUpdater(IObservable<IUpdatable> updater);
    }
}
