/*
 * Assembly-internal names for shared show and hide animations on canvas groups and graphics.
 */
namespace GameClient.UI
{
    internal enum CommonAnimations
    {
        ShowCanvasGroup,
        HideCanvasGroup,
        ShowCanvasGroupScale,
        HideCanvasGroupScale,
        ShowGraphic,
        HideGraphic
    }
}
