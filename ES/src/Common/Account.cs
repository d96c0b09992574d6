/*
 * Declares the entity components for accounts, character sheets, cards, achievements, bundles and
 * extractors. Each is a plain struct implementing ES.IComponent with no logic. Its fields carry
 * attributes that declare size caps, defaults, uniqueness, references to other entities and
 * integer checks. Refer fields hold ulong ids of other entities and name their target either with
 * a string or with nameof when the field shares the target's name. Require on a struct names the
 * component whose entity it goes with, which the bundle summaries below call an attachment. A
 * multi-field Unique limits combinations, such as one row per bundle and item.
 */
using Constraints = ES.Constraints;
using Definitions = ES.Definitions;

namespace Common
{
    /// <summary>
    /// Per-account profile data. login and avatarUrl have declared size caps of 512 and 2048, and
    /// the counters start from the defaults declared on each field.
    /// </summary>
    public struct Account : ES.IComponent
    {
        [Size(512)]
        public string login;

        [Size(2048)]
        public string avatarUrl;

        [Definitions.Default(0, true)]
        public int sessionNum;

        /// <summary>
        /// DontPack keeps this date out of packed data, as DontPack fields in the lobby messages
        /// are kept out of the automatic pass. Its default is an expression string with false as
        /// the second argument, where the literal defaults in this struct pass true.
        /// </summary>
        [DontPack]
        [Definitions.CustomType("date")]
        [Definitions.Default("now()::date", false)]
        public System.DateTime singupDate;

        [DontPack]
        [Definitions.CustomType("date")]
        [Definitions.Default("now()::date", false)]
        public System.DateTime lastLoginDate;

        /// <summary>
        /// Starts at 1, and the declared check excludes negative values, so taking the count from 0
        /// to -1 breaks the check.
        /// </summary>
        [Definitions.Default(1, true)]
        [Constraints.CheckWithInteger(Constraints.CheckWithInteger.Operator.GreaterOrEqual, 0)]
        public int freeNameChangesCount;

        [Definitions.Default(false, true)]
        public bool nameChangedByUser;
    }

    /// <summary>
    /// Because name is Unique, a second row left at the "unnamed" default would collide with the
    /// first one. The same holds for Category, Card, Bundle and BundleCategory with their own
    /// defaults.
    /// </summary>
    public struct BaseCharacterSheetName : ES.IComponent
    {
        [Size(256)]
        [Constraints.Unique]
        [Definitions.Default("unnamed", true)]
        public string name;
    }

    public struct Category : ES.IComponent
    {
        [Size(256)]
        [Constraints.Unique]
        [Definitions.Default("unnamed category", true)]
        public string name;
    }

    /// <summary>
    /// Links an item to a category by id. nameof(category) yields "category", so renaming this
    /// field also changes the referenced name, while item names its target with a literal.
    /// </summary>
    public struct CategoryMembership : ES.IComponent
    {
        [Constraints.Refer("item")]
        public ulong item;

        [Constraints.Refer(nameof(category))]
        public ulong category;
    }

    public struct CharSheetParamName : ES.IComponent
    {
        [Constraints.Unique]
        [Size(256)]
        public string name;
    }

    /// <summary>
    /// Goes with entities that carry charSheetParamName. When oper is not set it falls back to
    /// Mult.
    /// </summary>
    [Constraints.Require("charSheetParamName")]
    public struct CharSheetParamOperator : ES.IComponent
    {
        [Definitions.Default(CharSheetParamModifierOperator.Mult, true)]
        public CharSheetParamModifierOperator oper;
    }

    public enum CharSheetParamModifierOperator
    {
        Add,
        Mult
    }

    public struct Card : ES.IComponent
    {
        [Constraints.Unique]
        [Size(256)]
        [Definitions.Default("unnamed card", true)]
        public string name;
    }

    /// <summary>
    /// Unique on state means each aim state can belong to at most one card, so only one card can
    /// keep the Hip default. CardBodyState and CardMoveState follow the same rule for their states.
    /// </summary>
    [Constraints.Require("card")]
    public struct CardAimState : ES.IComponent
    {
        [Constraints.Unique]
        [Definitions.Default(CharacterState.Aim.Hip, true)]
        public CharacterState.Aim state;
    }

    [Constraints.Require("card")]
    public struct CardBodyState : ES.IComponent
    {
        [Constraints.Unique]
        [Definitions.Default(CharacterState.Body.Crouch, true)]
        public CharacterState.Body state;
    }

    [Constraints.Require("card")]
    public struct CardMoveState : ES.IComponent
    {
        [Constraints.Unique]
        [Definitions.Default(CharacterState.Move.Stop, true)]
        public CharacterState.Move state;
    }
    
    /// <summary>
    /// A card may list the same weapon at several levels, but each weapon and level pair appears
    /// once. level defaults to 2, the lowest value the Greater-than-1 check accepts.
    /// </summary>
    [Constraints.Require("card")]
    [Constraints.Unique(new string[]{"weapon", "level"})]
    public struct CardWeaponLevel : ES.IComponent
    {
        [Constraints.ReferAttribute("items", nameof(weapon))]
        public ulong weapon;
        [Definitions.Default(2, true)]
        [Constraints.CheckWithInteger(Constraints.CheckWithInteger.Operator.Greater, 1)]
        public int level;
    }

    public struct Achievement : ES.IComponent
    {
        [Constraints.Unique]
        [Size(512)]
        public string name;
    }

    /// <summary>
    /// award refers to a bundle entity rather than to items directly.
    /// </summary>
    [Constraints.Require("achievement")]
    public struct AchievementAward : ES.IComponent
    {
        [Constraints.Refer("bundle")]
        public ulong award;
    }


    /// <summary>
    /// Shares the "unnamed category" default with Category, but uniqueness is declared per
    /// component, so the two do not clash.
    /// </summary>
    public struct BundleCategory : ES.IComponent
    {
        [Size(256)]
        [Constraints.Unique]
        [Definitions.Default("unnamed category", true)]
        public string name;
    }

    public struct Bundle : ES.IComponent
    {
        [Size(256)]
        [Constraints.Unique]
        [Definitions.Default("unnamed bundle", true)]
        public string name;
    }
    
    /// <summary>
    /// category names its target with the literal "bundleCategory" because the field name differs
    /// from it. nameof(category) would give "category", the item Category component.
    /// </summary>
    public struct BundleCategoryMembership : ES.IComponent
    {
        [Constraints.Refer(nameof(bundle))]
        public ulong bundle;

        [Constraints.Refer("bundleCategory")]
        public ulong category;
    }

    /// <summary>
    /// A bundle lists each item at most once. amount defaults to 1 and must be above 0, and
    /// leaseDuration defaults to 0, the lowest value its check allows.
    /// </summary>
    [Constraints.Unique(new string[]{"bundle", "item"})]
    public struct BundleContent : ES.IComponent
    {
        [Constraints.Refer(nameof(bundle))]
        public ulong bundle;

        [Constraints.Refer("item")]
        public ulong item;

        [Definitions.Default(1, true)]
        [Constraints.CheckWithInteger(Constraints.CheckWithInteger.Operator.Greater, 0)]
        public int amount;

        [Definitions.Default(0, true)]
        [Constraints.CheckWithInteger(Constraints.CheckWithInteger.Operator.GreaterOrEqual, 0)]
        public int leaseDuration;
    }

    /// <summary>
    /// One row per bundle and level. Neither level nor amount has a default and both must be above
    /// 0, so a row that leaves either at the struct's zero fails its check.
    /// </summary>
    [Constraints.Unique(new[] { "bundle", "level" })]
    public struct BundleGuaranteedItemLevel : ES.IComponent
    {
        [Constraints.Refer(nameof(bundle))]
        public ulong bundle;

        [Constraints.CheckWithInteger(Constraints.CheckWithInteger.Operator.Greater, 0)]
        public int level;

        [Constraints.CheckWithInteger(Constraints.CheckWithInteger.Operator.Greater, 0)]
        public int amount;
    }

    /// <summary>
    /// Same shape and rules as BundleGuaranteedItemLevel, kept as a separate component.
    /// </summary>
    [Constraints.Unique(new[] { "bundle", "level" })]
    public struct BundleItemLevelPool : ES.IComponent
    {
        [Constraints.Refer(nameof(bundle))]
        public ulong bundle;

        [Constraints.CheckWithInteger(Constraints.CheckWithInteger.Operator.Greater, 0)]
        public int level;

        [Constraints.CheckWithInteger(Constraints.CheckWithInteger.Operator.Greater, 0)]
        public int amount;
    }

    /// <summary>
    /// Keyed by bundle and item name instead of an item id. amount must be above 0 and has no
    /// default.
    /// </summary>
    [Constraints.Unique(new string[]{"bundle", "itemName"})]
    public struct BundleItemPool : ES.IComponent
    {
        [Constraints.Refer(nameof(bundle))]
        public ulong bundle;
        public string itemName;

        [Constraints.CheckWithInteger(Constraints.CheckWithInteger.Operator.Greater, 0)]
        public int amount;
    }

    /// <summary>
    /// count of probabilistic lots in item pool defined in BundleItemPool.
    /// This is an attachment component for bundle entity.
    /// </summary>
    [Constraints.Require("bundle")]
    public struct BundleItemPoolAmount: ES.IComponent
    {
        [Constraints.CheckWithInteger(Constraints.CheckWithInteger.Operator.Greater, 0)]
        public int amount;
    }

    /// <summary>
    /// Unique on bundle alone allows at most one rating row per bundle. rating has no check, so
    /// negative values pass.
    /// </summary>
    public struct BundleRatingContent : ES.IComponent
    {
        [Constraints.Refer(nameof(bundle)), Constraints.Unique]
        public ulong bundle;
        public int rating;
    }

    public enum BundleRequirementComparisonOperator
    {
        GreaterOrEqual,
        Equal,
        LessOrEqual
    }


    /// <summary>
    /// Each item appears once per bundle. With the defaults, a row pairs the item with amount 1 and
    /// GreaterOrEqual.
    /// </summary>
    [Constraints.Unique(new string[]{"bundle", "item"})]
    public struct BundleRequirement : ES.IComponent
    {
        [Constraints.Refer(nameof(bundle))]
        public ulong bundle;

        [Constraints.Refer("item")]
        public ulong item;

        // Unlike BundleContent.amount this has no check, so 0 and negative counts pass.
        [Definitions.Default(1, true)]
        public int amount;

        [Definitions.Default(BundleRequirementComparisonOperator.GreaterOrEqual, true)]
        public BundleRequirementComparisonOperator comparisonOperator;
    }


    /// <summary>
    /// Goes with a bundleRequirement entity and carries its own level and comparison operator,
    /// which defaults to GreaterOrEqual.
    /// </summary>
    [Constraints.Require("bundleRequirement")]
    public struct BundleRequirementUpgrade : ES.IComponent
    {
        public int level;

        [Definitions.Default(BundleRequirementComparisonOperator.GreaterOrEqual, true)]
        public BundleRequirementComparisonOperator comparisonOperator;
    }

    /// <summary> 
    /// This is an attachment of bundle entity
    /// </summary>
    [Constraints.Require("bundle")]
    public struct BundleSubscriptionStatusContent : ES.IComponent
    {
        [Constraints.Refer("subscriptionStatus")]
        public ulong status;
        /// <summary>
        /// 3600 is the default, and any positive value passes the check; 0 does not.
        /// </summary>
        [Definitions.Default(3600, true)]
        [Constraints.CheckWithInteger(Constraints.CheckWithInteger.Operator.Greater, 0)]
        public int duration;
    }

    /// <summary>
    /// minimumCount has no default, and its &gt;= 0 check accepts the struct's zero.
    /// </summary>
    public struct BundleUnit : ES.IComponent
    {
        [Constraints.Refer(nameof(bundle))]
        public ulong bundle;

        [Constraints.CheckWithInteger(Constraints.CheckWithInteger.Operator.GreaterOrEqual, 0)]
        public int minimumCount;
    }

    /// <summary>
    /// Places a bundle in a bundle unit at most once. value defaults to 1 and must be above 0.
    /// </summary>
    [Constraints.Unique(new string[] {"bundleUnit", "bundle"})]
    public struct BundleUnitContent : ES.IComponent
    {
        [Constraints.Refer(nameof(bundleUnit))]
        public ulong bundleUnit;

        [Constraints.Refer(nameof(bundle))]
        public ulong bundle;

        [Definitions.Default(1, true)]
        [Constraints.CheckWithInteger(Constraints.CheckWithInteger.Operator.Greater, 0)]
        public int value;
    }

    /// <summary>
    /// No uniqueness and no checks, so several rows may tie the same bundle and item at equal or
    /// different levels.
    /// </summary>
    public struct BundleUpgrade : ES.IComponent
    {
        [Constraints.Refer(nameof(bundle))]
        public ulong bundle;

        [Constraints.Refer("item")]
        public ulong item;

        public int level;
    }

    /// <summary>
    /// At most one row per account and slot. endTime has no declared default.
    /// </summary>
    [Constraints.Unique(new[] { "account", "slot" })]
    public struct ActiveExtractor : ES.IComponent
    {
        [Constraints.Refer(nameof(account))]
        public ulong account;

        // Two-argument reference form, like CardWeaponLevel.weapon, naming "items" and the field's
        // own name.
        [Constraints.Refer("items", nameof(extract))]
        public ulong extract;

        public int slot;

        public System.DateTime endTime;
    }

    public enum AdsType
    {
        MenuAds,
        MatchFinishAds
    }
}
