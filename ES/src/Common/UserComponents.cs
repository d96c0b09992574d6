namespace Common
{
    /// <summary>
    /// An account owns amount of item. expireTime ends a lease.
    /// </summary>
    public struct Possession : ES.IComponent
    {
        public ulong account;

        public ulong item;

        public int amount;

        public System.DateTime expireTime;
    }

    /// <summary>
    /// Keyed by possession id.
    /// </summary>
    public struct PossessionUpgrade : ES.IComponent
    {
        public int level;
    }

    /// <summary>
    /// Keyed by possession id. health runs from 0 to 100.
    /// </summary>
    public struct PossessionHealth : ES.IComponent
    {
        public int health;
    }

    public struct Loadout : ES.IComponent
    {
        public ulong account;

        [Size(256)]
        public string name;
    }

    /// <summary>
    /// A possession put into slot of loadout.
    /// </summary>
    public struct Equipped : ES.IComponent
    {
        public ulong loadout;

        public ulong possession;

        public EquipmentSlot slot;
    }

    /// <summary>
    /// The weapon modifier possession modifierPossession is fitted to the weapon possession
    /// weaponPossession.
    /// </summary>
    public struct FittedWeaponModifier : ES.IComponent
    {
        public ulong weaponPossession;

        public ulong modifierPossession;
    }

    /// <summary>
    /// Keyed by account id.
    /// </summary>
    public struct Rating : ES.IComponent
    {
        public ulong league;

        public int score;
    }

    public struct GrantedAchievement : ES.IComponent
    {
    }

    /// <summary>
    /// Keyed by account id. status is a SubscriptionStatus id.
    /// </summary>
    public struct CurrentSubscriptionStatus : ES.IComponent
    {
        public ulong status;

        public System.DateTime expireTime;
    }

    /// <summary>
    /// One row per user of a finished match, keyed by user id.
    /// </summary>
    public struct MatchFinishUserInfo : ES.IComponent
    {
        public ulong team;
    }
}
