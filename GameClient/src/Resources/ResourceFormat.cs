/*
 * Byte-sized tags for the kind of data a resource holds, from models to sounds.
 */
namespace GameClient.Resources
{
    public enum ResourceFormat : byte
    {
        Description,
        Model,
        Animation,
        AnimationClip,
        Skeleton,
        ParticlesEffect,
        Gui,
        Texture,
        Png,
        Sound
    }
}
