/*
 * Show and hide contract that also exposes the current visibility.
 */
namespace GameClient.UI
{
    public interface IObjectConcealer
    {
        bool IsVisible { get; }
        void Show();
        void Hide();
    }
    
}
