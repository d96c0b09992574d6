/*
 * Byte-sized category of a game resource, grouping assets by role such as weapons, clothes, maps
 * or currency; as a byte it can hold at most 256 values.
 */
namespace GameClient.Resources
{
    public enum ResourceType : byte
    {
        General,
        Camera,
        Skin,
        Hands,
        HandsItem,
        Clothes,
        Weapon,
        WeaponMod,
        WeaponLight,
        Items,
        Materials,
        Chests,
        Consumables,
        Bundles,
        Maps,
        Armor,
        AtlasImage,
        EquipmentBundle,
        Map,
        MapStaticInfo,
        SoftCurrency,
        WeaponIcon
    }
}
