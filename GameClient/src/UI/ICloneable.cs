/*
 * Generic cloning contract returning a typed copy, unlike System.ICloneable, which returns object.
 */
namespace GameClient.UI
{
    public interface ICloneable<T>
    {
        T Clone();
    }
}
