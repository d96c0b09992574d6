/*
 * Bit-flag item categories, each a distinct power of two so values combine, e.g. PrimaryWeapon |
 * AssaultRifle gives 1 + 256 = 257; zero means no category.
 */
using System;
namespace GameClient.UI.MainMenu
{

    [Flags]
    public enum ItemCategory
    {
        HasNotCategory = 0,
        PrimaryWeapon = 1,
        SecondaryWeapon = 2,
        Armor = 4,
        Chest = 8,
        CraftMaterial = 16,
        Extractable = 32,
        Consumables = 64,
        Shotgun = 128,
        AssaultRifle = 256,
        SubmachineGun = 512,
        SniperRifle = 1024,
        HeadEquipment = 2048,
        BodyEquipment = 4096,
        LegsEquipment = 8192,
        Grenades = 16384
    }
}
