/*
 * Contract for objects that set up their references in a separate call.
 */
namespace GameClient.UI.MainMenu
{
    public interface IReferencingObject
    {
        void InitReferences();
    }
}
