/*
 * Two-valued flag for whether a UI element is currently active.
 */
namespace GameClient.UI
{
    public enum ActivityState
    {
        Active,
        NotActive
    }
}
