/*
 * Byte-sized identifiers for the animation clips used by held items.
 */
namespace GameClient.Inventory.Items

{
    public enum ItemAnimationClipType : byte
    {
        Knife,
        Grenade
    }
}
