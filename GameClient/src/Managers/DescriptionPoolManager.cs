/*
 * Two shared lookup tables, keyed by string, hold clothes descriptions and weapon model
 * descriptions, so any code can register or read them through the static class.
 */
using System.Collections.Generic;
using GameClient.Inventory.Clothes;
using GameClient.Inventory.Weapons;

namespace GameClient.Managers
{
    public static class DescriptionPoolManager
    {
        public static Dictionary<string, ClothesDescription> clothesDescriptions = new Dictionary<string, ClothesDescription>();
        public static Dictionary<string, WeaponModelDescription> weaponDescriptions = new Dictionary<string, WeaponModelDescription>();
    }
}
