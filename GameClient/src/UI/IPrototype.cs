/*
 * Prototype-pattern contract where an instance produces a typed copy of itself.
 */
namespace GameClient.UI
{
    public interface IPrototype<T>
    {
        T Clone();
    }
}
