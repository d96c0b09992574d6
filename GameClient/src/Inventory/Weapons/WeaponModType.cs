/*
 * Tells whether an entry describes a weapon itself or a modification.
 */
namespace GameClient.Inventory.Weapons
{
    public enum WeaponModType
    {
        Weapon,
        Mod
    }
}
