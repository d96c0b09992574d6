namespace Common
{
    /// <summary>
    /// Master item definition (ItemTables.item). slotMask holds the equipment slots the item fits,
    /// tested with &amp; by the client.
    /// </summary>
    public struct Item : ES.IComponent
    {
        [Size(256)]
        public string name;

        public EquipmentSlot slotMask;

        public int possessionLimit;
    }

    /// <summary>
    /// A price row; its id is what a purchase request carries.
    /// </summary>
    public struct Price : ES.IComponent
    {
        public ulong bundle;
    }

    /// <summary>
    /// One currency line of a price. currency is an item id.
    /// </summary>
    public struct PriceContent : ES.IComponent
    {
        public ulong price;

        public ulong currency;

        public int amount;
    }

    public struct ProductVk : ES.IComponent
    {
    }

    /// <summary>
    /// Row ids are the store product ids; no field is read.
    /// </summary>
    public struct ProductGoogle : ES.IComponent
    {
    }

    /// <summary>
    /// To equip item, the player needs amount of requirement (an item id, e.g. the level item).
    /// </summary>
    public struct EquipRequirement : ES.IComponent
    {
        public ulong item;

        public ulong requirement;

        public int amount;
    }

    public struct Clothes : ES.IComponent
    {
    }

    public struct Upgrade : ES.IComponent
    {
    }

    /// <summary>
    /// Mine item definition, keyed by item id. Not the placed mine, which is Common.Game.Mine.
    /// Both values are in world units and seconds.
    /// </summary>
    public struct Mine : ES.IComponent
    {
        public float detectionRange;

        public float activationTime;
    }

    /// <summary>
    /// Beacon item definition, keyed by item id. Not the placed beacon, which is
    /// Common.Game.Beacon.
    /// </summary>
    public struct Beacon : ES.IComponent
    {
    }

    /// <summary>
    /// Grenade item definition, keyed by item id. Not the thrown grenade, which is
    /// Common.Game.Grenade. activationTime is in seconds.
    /// </summary>
    public struct Grenade : ES.IComponent
    {
        public float activationTime;
    }

    public struct Extract : ES.IComponent
    {
    }

    public struct Extractor : ES.IComponent
    {
        public int slot;
    }

    /// <summary>
    /// Weapon item definition, keyed by item id. Not the weapon entity of a match, which is
    /// Common.Game.Weapon.
    /// </summary>
    public struct Weapon : ES.IComponent
    {
    }

    /// <summary>
    /// Display stats of item at one level: eight characteristics, each with its rating.
    /// </summary>
    public struct ItemDisplayStats : ES.IComponent
    {
        public ulong item;

        public int level;

        public float characteristic0;
        public float characteristic1;
        public float characteristic2;
        public float characteristic3;
        public float characteristic4;
        public float characteristic5;
        public float characteristic6;
        public float characteristic7;

        public float characteristicRating0;
        public float characteristicRating1;
        public float characteristicRating2;
        public float characteristicRating3;
        public float characteristicRating4;
        public float characteristicRating5;
        public float characteristicRating6;
        public float characteristicRating7;
    }

    public struct WeaponModifier : ES.IComponent
    {
        public WeaponModifierSlot slot;
    }

    public struct WeaponModifierFit : ES.IComponent
    {
    }

    public struct DefaultItemSet : ES.IComponent
    {
    }

    /// <summary>
    /// Score band of a league. League ids run from 1 up.
    /// </summary>
    public struct League : ES.IComponent
    {
        public int decreaseRating;

        public int increaseRating;
    }

    public struct LeagueAward : ES.IComponent
    {
    }

    /// <summary>
    /// Keyed by item id. The match uses fragility 2, repairCost 1 and costLimit 100 when an item
    /// has no row.
    /// </summary>
    public struct RepairItem : ES.IComponent
    {
        public int fragility;

        public int repairCost;

        public int costLimit;
    }

    public struct KillReward : ES.IComponent
    {
    }

    public struct SubscriptionStatus : ES.IComponent
    {
    }

    public struct SubscriptionStatusAwardMultiplier : ES.IComponent
    {
    }

    public struct BundleAward : ES.IComponent
    {
    }

    /// <summary>
    /// Equipment slots, one bit each, so Item.slotMask can hold several. The names after each
    /// slot are other spellings that callers use for the same slot.
    /// </summary>
    [System.Flags]
    public enum EquipmentSlot
    {
        None = 0,
        NotDef = None,
        Invalid = None,

        PrimaryWeapon = 1 << 0,
        MainWeapon = PrimaryWeapon,
        Weapon0 = PrimaryWeapon,
        Weapon = PrimaryWeapon,

        SecondaryWeapon = 1 << 1,
        Weapon1 = SecondaryWeapon,

        Head = 1 << 2,
        Cap = Head,
        Hat = Head,
        Clothes1 = Head,

        Body = 1 << 3,
        Torso = Body,
        Jacket = Body,
        Clothes2 = Body,

        Legs = 1 << 4,
        Pants = Legs,
        Clothes3 = Legs,

        Face = 1 << 5,

        Consumable0 = 1 << 6,
        SuppyItem1 = Consumable0,
        Gren1 = Consumable0,
        GearItem1 = Consumable0,
        Consumables = Consumable0,

        Consumable1 = 1 << 7,
        SuppyItem2 = Consumable1,
        Gren2 = Consumable1,

        Consumable2 = 1 << 8,
        Consumable3 = 1 << 9,
        Consumable4 = 1 << 10,

        MegaCardWeapon = 1 << 11,
        MegaCardArmor = 1 << 12,
    }

    /// <summary>
    /// Mount point of a weapon modifier. The client also reads these names from weapon
    /// descriptions.
    /// </summary>
    public enum WeaponModifierSlot
    {
        Muzzle,
        Scope,
        Sight
    }
}
