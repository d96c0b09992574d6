/// <summary>
/// Enumerates tonemapping methods.
/// </summary>
namespace PostEffects
{
    /// <summary>
    /// Disabled means no tonemapping is applied.
    /// </summary>
    public enum Tonemapping
    {
        Disabled,
        Photographic,
        FilmicHable,
        FilmicACES,
    }
}
