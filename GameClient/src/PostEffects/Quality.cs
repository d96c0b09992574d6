/*
 * Two quality tiers for post effects, mobile and standard.
 */
namespace PostEffects
{
    public enum Quality
    {
        Mobile,
        Standard
    }
}
