/*
 * Activity change message carrying the new state and whether it changed.
 */
namespace GameClient.UI.MainMenu.Views
{
    public struct ActivityInfo
    {
        public bool stateChanged;
        public ActivityState state;
    }

}
