/*
 * Registration contract letting observers of type T subscribe and unsubscribe.
 */
namespace GameClient.UI
{
    public interface IObservable<T>
    {
        void AddObserver(T observer);
        void RemoveObserver(T observer);
    }
}
