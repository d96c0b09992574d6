/*
 * Contract for objects that switch between a counted set of integer states.
 */
namespace GameClient.UI
{
    public interface IMultiStateObject
    {
        int StatesAmount();

        int GetCurrentState();

        void SetState(int state);
    }
}
