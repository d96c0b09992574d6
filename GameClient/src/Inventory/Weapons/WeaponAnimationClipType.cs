/*
 * Byte-sized identifiers for weapon animation clips, including separate reload begin and end
 * phases.
 */
namespace GameClient.Inventory.Weapons
{
    public enum WeaponAnimationClipType : byte
    {
        Idle,
        Show,
        Reload,
        ReloadFull,
        Hide,
        ReloadBegin,
        ReloadEnd,
    }
}
