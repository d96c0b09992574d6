/*
 * Models catalog items for the main menu: craft materials with their shop price and crafting
 * relatives, owned and leased equipment, material counts, stat arrays and recipes, plus a few
 * Unity UI helpers. Catalog data comes from ItemsManager.Instance lookups and live player data
 * from LobbyNet.instance. CraftMaterial works out its Price in every constructor, so the items
 * manager must be loaded before any material, MaterialAmount or MaterialPossession is built.
 * Crafting relatives are found only when first read and then cached behind flags.
 * EquipItemPossession picks stats and recipes by its level from the inherited Stats and
 * UpgradeRecipes tables. EquipItemStats supports element-wise addition and subtraction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GameClient.Analytics;
using GameClient.Network;

using UnityEngine;


using Facebook.Unity;

using Common;
using Common.Debug;
using GameClient.UI;



using LobbyNet = GameClient.Network.LobbyNet;


namespace GameClient.UI.MainMenu
{
    /// <summary>
    /// A catalog material whose price and crafting links are derived from bundle and price tables.
    /// A worse relative is the material consumed to craft this one, and a better relative is the
    /// material crafted from this one.
    /// </summary>
    public class CraftMaterial : BaseItemInfo, IComparable<CraftMaterial>
    {
        /// <summary>
        /// Set before each search runs, so a search that finds nothing is not repeated and the
        /// relative stays null.
        /// </summary>
        private bool wasBetterRelativeSearched;
        private bool wasWorseRelativeSearched;

        private CraftMaterial betterRelative;
        private CraftMaterial worseRelative;
        /// <summary>
        /// Filled only by CreateCraftMaterial when a worse relative is found, otherwise left as
        /// default(Recipe).
        /// </summary>
        private Recipe craftRecipe;


        public CraftMaterial(CraftMaterial material)
            : base(material)
        {
            // Price is recomputed from the catalog rather than copied from the source material, so
            // copies built through MaterialAmount also query ItemsManager.
            this.Price = new CraftMaterial.Cost(Id);
        }

        public CraftMaterial(ulong id, string name)
            : base(id, name, 0, Resources.ResourceType.SoftCurrency, ItemCategory.CraftMaterial)
        {
            this.Price = new CraftMaterial.Cost(id);
        }


        /// <summary>
        /// The direct purchase price of a single unit, with both currency amounts and the id of the
        /// price record.
        /// </summary>
        public struct Cost : IEquatable<Cost>
        {
            /// <summary>
            /// Takes the first bundle that contains exactly one unit of the item and whose price
            /// entries are all soft or hard currency. If no bundle qualifies, both amounts and
            /// PriceId stay 0.
            /// </summary>
            public Cost(ulong itemId)
                : this()
            {
                int hardAmount = 0, softAmount = 0;
                SoftCurrency = softAmount;
                HardCurrency = hardAmount;
                PriceId = 0;
                foreach (BundleContent bundle in ItemsManager.Instance.GetBundleContentByItemId(itemId))
                {
                    // A bundle that contains several units would give a per-bundle cost rather
                    // than a unit cost, so it is skipped.
                    if (bundle.amount == 1)
                    {
                        bool result = true;
                        int hardCost = 0;
                        int softCost = 0;

                        // A bundle with no price entries is rejected as well (result = false), so
                        // a free bundle never sets the cost.
                        List<PriceContent> priceContents = ItemsManager.Instance.GetPriceContentByBundleId(bundle.bundle);
                        if (priceContents != null && priceContents.Count > 0)
                        {
                            foreach (PriceContent priceContent in priceContents)
                            {
                                if (priceContent.currency == ItemsManager.Instance.SoftCurrencyId)
                                    softCost = priceContent.amount;
                                else if (priceContent.currency == ItemsManager.Instance.HardCurrencyId)
                                    hardCost = priceContent.amount;
                                else
                                {
                                    // Any other currency, for example a material used as payment,
                                    // means the bundle is a crafting bundle and not a plain
                                    // purchase.
                                    result = false;
                                    break;
                                }
                            }
                        }
                        else result = false;

                        if (result)
                        {
                            HardCurrency = hardCost;
                            SoftCurrency = softCost;
                            // First throws InvalidOperationException if the lobby's price list has
                            // no entry for this bundle.
                            PriceId = LobbyNet.instance.Items.price.First(price => price.bundle == bundle.bundle);
                            return;
                        }
                    }
                }
            }

            public int HardCurrency { get; private set; }

            public int SoftCurrency { get; private set; }

            public ulong PriceId { get; private set; }

            /// <summary>
            /// Equality depends on PriceId alone. Two costs that come from the same price record
            /// are equal even when they were built for different items.
            /// </summary>
            public bool Equals(CraftMaterial.Cost other)
            {
                return PriceId == other.PriceId;
            }
        }


        public Cost Price { get; private set; }


        /// <summary>
        /// Crafting recipe (rule) for current material
        /// </summary>
        public Recipe CraftRecipe
        {
            // Runs the worse-relative search once. If nothing is found it logs a trace and returns
            // a default Recipe, whose MaterialRequirements is null.
            get
            {
                if (!this.wasWorseRelativeSearched)
                {
                    FindWorseRelative();
                }
                if (worseRelative == null)
                {
                    ClientMonitor.logger.Trace(LogTag.CatalogItem, "There isn't found worseRelative item for material and there isn't way to craft this item: " + this.Name);
                }
                return this.craftRecipe;
            }
        }
        /// <summary>
        /// WorseRelative has a recipe to create a current material
        /// </summary>
        public CraftMaterial WorseRelative
        {
            get
            {
                if (!this.wasWorseRelativeSearched)
                {
                    FindWorseRelative();
                }
                if (this.worseRelative == null)
                {
                    ClientMonitor.logger.Trace(LogTag.CatalogItem, "There isn't found worseRelative item for material " + this.Name);
                }
                return this.worseRelative;
            }
        }
        /// <summary>
        /// BetterRelative is crafted from this item, it searches only in prices with 2 different items
        /// </summary>
        public CraftMaterial BetterRelative
        {
            // Searches once and caches the result. It looks at bundles whose price includes this
            // item, and keeps only prices with exactly two entries: soft currency and this item,
            // in either order. The first such bundle holding a single item of category "material"
            // gives the better relative. The amount of this item that is charged is not checked.
            get
            {
                if (!this.wasBetterRelativeSearched)
                {
                    wasBetterRelativeSearched = true;
                    ItemsManager itemsManager = ItemsManager.Instance;
                    var currencyId = itemsManager.SoftCurrencyId;

                    List<ulong> bundleIds = itemsManager.GetBundlesWithItemInPrice(this.Id);
                    foreach (ulong bundleId in bundleIds)
                    {
                        List<PriceContent> priceContents = itemsManager.GetPriceContentByBundleId(bundleId);
                        // Prices with any other number of entries, such as three or more
                        // currencies, are skipped, so only a simple one-to-one upgrade counts.
                        if (priceContents.Count == 2)
                        {
                            if ((priceContents[0].currency == currencyId && priceContents[1].currency == this.Id) ||
                                (priceContents[1].currency == currencyId && priceContents[0].currency == this.Id))
                            {
                                List<BundleContent> bundleContents = itemsManager.GetBundleContentByBundleId(bundleId);
                                // The bundle must hold one item only, and that item must be a
                                // material. This rules out equipment that is crafted from this
                                // material.
                                if (bundleContents.Count == 1 && itemsManager.GetCategoryByItemId(bundleContents[0].item) == "material")
                                {
                                    betterRelative = itemsManager.SearchItemInCollection<CraftMaterial>(bundleContents[0].item, itemsManager.CraftMaterials);
                                    break;
                                }
                            }
                        }
                    }
                }
                if (this.betterRelative == null)
                {
                    ClientMonitor.logger.Trace(LogTag.CatalogItem, "There isn't found betterRelative item for material " + this.Name);
                }
                return this.betterRelative;
            }
        }


        /// <summary>
        /// Find the worse material like relative for current material
        /// </summary>
        private void FindWorseRelative()
        {
            wasWorseRelativeSearched = true;
            foreach (BundleContent content in ItemsManager.Instance.GetBundleContentByItemId(Id))
            {
                // if this material crafts with only 1 piece worse relation
                if (content.amount == 1)
                {
                    List<PriceContent> priceContents = ItemsManager.Instance.GetPriceContentByBundleId(content.bundle);
                    // price content must consist of 2 price types - soft and for relativity price for 2 relative item
                    if (priceContents.Count == 2)
                    {
                        // The two price entries can come in either order. This branch handles soft
                        // currency first and the material second, and the next branch handles the
                        // reverse.
                        if (priceContents[0].currency == ItemsManager.Instance.SoftCurrencyId && priceContents[1].amount == 2)
                        {

                            if (ItemsManager.Instance.GetCategoryByItemId(priceContents[1].currency) == "material")// Bundle Amount = 1, SoftCost = X, WorseRelativeCost = 2
                            {
                                worseRelative = ItemsManager.Instance.SearchItemInCollection<CraftMaterial>(priceContents[1].currency, ItemsManager.Instance.CraftMaterials);
                                CreateCraftMaterial(worseRelative, priceContents[0].price, priceContents[0].amount);
                                break;
                            }
                        }
                        else if (priceContents[1].currency == ItemsManager.Instance.SoftCurrencyId && priceContents[0].amount == 2)
                        {
                            if (ItemsManager.Instance.GetCategoryByItemId(priceContents[0].currency) == "material")// Bundle Amount = 1, SoftCost = X, WorseRelativeCost = 2
                            {
                                worseRelative = ItemsManager.Instance.SearchItemInCollection<CraftMaterial>(priceContents[0].currency, ItemsManager.Instance.CraftMaterials);
                                // In this order the soft cost is in entry 1, so its amount is
                                // used, while the price id is still read from entry 0.
                                CreateCraftMaterial(worseRelative, priceContents[0].price, priceContents[1].amount);
                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds a recipe that lists the worse material with amount 0, the given price id, no hard
        /// currency and the soft cost passed in. The 2-unit requirement is not stored in the
        /// MaterialAmount.
        /// </summary>
        private void CreateCraftMaterial(CraftMaterial worceMaterial, ulong priceId, int cost)
        {
            MaterialAmount[] reqMaterials = new MaterialAmount[1];
            reqMaterials[0] = new MaterialAmount(worceMaterial, 0);
            this.craftRecipe = new Recipe(reqMaterials, 0, priceId, 0, cost);
        }

        /// <summary>
        /// Orders materials by catalog Id. A null argument throws here, because Id is read from it
        /// directly.
        /// </summary>
        public int CompareTo(CraftMaterial itemInfo)
        {
            return Id.CompareTo(itemInfo.Id);
        }
    }

    /// <summary>
    /// Represents detailed information about maybe owned equip item
    /// </summary>
    public class EquipItemPossession : EquipItemInfo, IItemPossession, IComparable<EquipItemPossession>, IEquatable<EquipItemInfo>, IEquatable<EquipItemPossession>
    {
        /// <summary>
        /// A struct cached from server data. Its health value of 0 means the value has not been
        /// loaded yet, as Health shows.
        /// </summary>
        private PossessionHealth health;

        /// <summary>
        /// Level 0 is treated as not yet crafted by Recipe, while CurrentStats and NextLevelStats
        /// map level 0 onto level 1 stats.
        /// </summary>
        public EquipItemPossession(EquipItemInfo itemInfo, int level, ulong possessionId, int amount)
            : base(itemInfo)
        {
            Level = level;
            Amount = amount;
            PossessionId = possessionId;
        }

        public int Amount { get; private set; }

        #region IItemPossession implementation
        public ulong PossessionId { get; private set; }
        #endregion

        /// <summary>
        /// Returns the stats for the level after the current one, so it can be compared with
        /// CurrentStats. At max level it returns the current level's stats, and for a max-level
        /// item at level 0 it returns level 1. For example, level 3 with upgrades up to level 5
        /// reads Stats[4].
        /// </summary>
        public EquipItemStats NextLevelStats
        {
            get
            {
                int nextLevel = 0;

                if (IsMaxLevel)
                    nextLevel = Level == 0 ? 1 : Level;
                else
                    nextLevel = Level + 1;
                try
                {
                    return Stats[nextLevel];
                }     
                catch (KeyNotFoundException e)
                {
                    // A missing level is logged to both the client monitor and the Unity console,
                    // and empty stats are returned so the UI can keep drawing.
                    string err = string.Format("Item {0} doesn't contains level {1} stats, check it in ItemsTableEditor! {2}", Name, nextLevel, e);
                    ClientMonitor.instance.Log.Error(LogTag.CatalogItem, err, 0);
                    Debug.LogWarning(err);
                    return new EquipItemStats();
                }
            }
        }

        public EquipItemStats CurrentStats
        {
            get
            {
                try
                {
                    // Level 0 reads level 1 stats, so an item that has not been crafted shows its
                    // first-level values. A missing key also gives empty stats here, but nothing
                    // is logged.
                    return (Level == 0) ? Stats[1] : Stats[Level];
                }
                catch (KeyNotFoundException) { return new EquipItemStats(); }
            }
        }

        /// <summary>
        /// Chooses the next action: an empty recipe at max level, the crafting recipe at level 0,
        /// and otherwise the upgrade recipe stored under the key Level + 1. For example, level 2
        /// reads UpgradeRecipes[3].
        /// </summary>
        public Recipe Recipe
        {
            get
            {
                if (IsMaxLevel)
                {
                    ClientMonitor.logger.Warning(LogTag.CatalogItem, "Recipe for max level item requested... 'new Recipe()' returned");
                    return new Recipe();
                }

                if (Level == 0)
                    return CraftRecipe;

                return UpgradeRecipes[Level + 1];
            }
        }

        public int Level { get; private set; }

        /// <summary>
        /// An item with no upgrade recipes counts as max level at once. Otherwise the item is at
        /// max level when Level equals the highest key in UpgradeRecipes.
        /// </summary>
        public bool IsMaxLevel
        {
            get
            {
                if (UpgradeRecipes.Count == 0)
                    return true;

                return Level == UpgradeRecipes.Keys.Max();
            }
        }

        /// <summary>
        /// Asks the current lobby profile on every read. The result is not cached.
        /// </summary>
        public bool IsEquipped => LobbyNet.instance.CurrentProfile.IsEquipped(this);

        #region IComparable implementation

        /// <summary>
        /// A null argument sorts before this item (returns 1). Otherwise items are ordered by
        /// catalog Id.
        /// </summary>
        public int CompareTo(BaseItemInfo item)
        {
            if (item == null)
                return 1;
            return this.Id.CompareTo(item.Id);
        }

        public int CompareTo(EquipItemPossession item)
        {
            if (item == null)
                return 1;
            return Id.CompareTo(item.Id);
        }

        #endregion

        /// <summary>
        /// Loaded lazily from the lobby's possessionHealth table by PossessionId. If no entry
        /// exists, it defaults to 100. Zero is also the not-loaded marker, so after the value
        /// reaches 0 the next read looks it up again.
        /// </summary>
        public int Health
        {
            get
            {
                if (health.health == 0)
                {
                    if (LobbyNet.instance.Users.possessionHealth.TryGetCopy(PossessionId, ref health))
                        return health.health;

                    health.health = 100;
                }

                return health.health;
            }
            set
            {
                // Clamped to the range 0 to 100. For example, 130 is stored as 100 and -5 is
                // stored as 0.
                if (value < 0)
                    value = 0;
                else if (value > 100)
                    value = 100;
                health.health = value;
            }
        }

        #region IEquatable implementation

        /// <summary>
        /// Equality ignores level, amount and possession id, so two owned copies of the same
        /// catalog item compare equal.
        /// </summary>
        public override bool Equals(EquipItemInfo itemInfo)
        {
            return Id == itemInfo.Id;
        }

        public bool Equals(EquipItemPossession itemInfo)
        {
            // A null argument is logged as a Unity warning and treated as not equal, instead of
            // throwing.
            if (itemInfo == null)
            {
                Debug.LogWarning("null object passed into Equals function");
                return false;
            }

            return Id == itemInfo.Id;
        }

        #endregion
    }

    /// <summary>
    /// Represents mean for Lease item info that identifies current LeaseEquipItemInfo
    /// </summary>
    public class LeaseEquipItemPossession : LeaseEquipItemInfo
    {
        /// <summary>
        /// Wraps the leased item as a level 1, amount 1 possession. Its possession id is looked up
        /// by item Id in the current profile when the wrapper is built.
        /// </summary>
        public LeaseEquipItemPossession(LeaseEquipItemInfo item) : base(item, item.LeaseRecipes)
        {
            ulong possId = LobbyNet.instance.CurrentProfile.QueryPossessionId(item.Id);

            Possession = new EquipItemPossession(item, 1, possId, 1);
        }

        public EquipItemPossession Possession { get; private set; }

        /// <summary>
        /// Recomputed on every read from the first possession record with this item Id. If there is
        /// none, a default Possession is used, so the expiry time is the default value. Subtracting
        /// ClientServerTimeDiff from the local time gives an estimate of server time. For example,
        /// if the difference is +2 minutes, the local time is 12:00 and the expiry is 12:30, then
        /// 32 minutes are left.
        /// </summary>
        public TimeSpan TimeLeft
        {
            get
            {
                Possession posibleTake = default(Possession);

                LobbyNet.instance.Users.possession.TryCopyFirst(pos => pos.item == Id, ref posibleTake);

                return posibleTake.expireTime.Subtract(DateTime.Now.Subtract(MainMenuModel.ClientServerTimeDiff));
            }
        }
    }

    /// <summary>
    /// Describe correspond between craft material and their amount 
    /// </summary>
    public class MaterialAmount : CraftMaterial, IEquatable<MaterialPossession>, IComparable<MaterialPossession>
    {
        /// <summary>
        /// The base copy constructor recomputes Price from the catalog, and only Amount is copied
        /// directly.
        /// </summary>
        public MaterialAmount(MaterialAmount materialAmount) : base(materialAmount)
        {
            this.Amount = materialAmount.Amount;
        }

        /// <summary>
        /// Pairs a material with a count. Recipe requirements and owned stacks both use it.
        /// </summary>
        public MaterialAmount(CraftMaterial material, int amount) : base(material)
        {
            this.Amount = amount;
        }

        public int Amount { get; private set; }

        /// <summary>
        /// A null possession sorts before this one (returns 1). Otherwise the order goes by catalog
        /// Id, ignoring amounts.
        /// </summary>
        public int CompareTo(MaterialPossession possession)
        {
            if (possession == null)
                return 1;
            return Id.CompareTo(possession.Id);
        }

        /// <summary>
        /// Matches on catalog Id only, so the stated amount and the owned amount are not compared.
        /// </summary>
        public bool Equals(MaterialPossession possession)
        {
            if (possession.Id == Id)
                return true;
            return false;
        }
    }

    /// <summary>
    /// An owned stack of a material. It adds the server possession id to the material and its
    /// amount.
    /// </summary>
    public class MaterialPossession : MaterialAmount, IItemPossession
    {
        public MaterialPossession(CraftMaterial material, int amount, ulong possessionId) : base(material, amount)
        {
            this.PossessionId = possessionId;
        }

        #region IItemPossession implementation
        public ulong PossessionId { get; private set; }
        #endregion
    }

    /// <summary>
    /// Holds the display stats of an item at one level, as a positional array. Index i of one item
    /// lines up with index i of another.
    /// </summary>
    public struct EquipItemStats
    {
        /// <summary>
        /// Positions for weapon stats, 0 to 7. The body, helmet and pants enums below share the
        /// same six positions, 0 to 5.
        /// </summary>
        public enum WeaponsConstraints : byte
        {
            Scatter		= 0,
            Damage		= 1,
            Distance	= 2,
            Firerate	= 3,
            mobility	= 4,
            reload		= 5,
            Magazine	= 6,
            Ammunition	= 7,
        }

        public enum BodyConstraints : byte
        {
            Health          = 0,
            Armor           = 1, 
            Mobility        = 2,
            Regeneration    = 3,
            Stamina         = 4,
            Accuracy        = 5,
        }

        public enum HelmetConstraints : byte
        {
            Health          = 0,
            Armor           = 1,
            Mobility        = 2,
            Regeneration    = 3,
            Stamina         = 4,
            Accuracy        = 5,
        }

        public enum PanthConstraints : byte
        {
            Health          = 0,
            Armor           = 1,
            Mobility        = 2,
            Regeneration    = 3,
            Stamina         = 4,
            Accuracy        = 5,
        }

        /// <summary>
        /// Null when the struct is created with default(EquipItemStats). Length covers that case,
        /// but the indexer and the operators read the array directly.
        /// </summary>
        private EquipItemDisplayStat[] characteristics;

        public EquipItemStats(params EquipItemDisplayStat[] characteristic)
        {
            this.characteristics = characteristic;
        }

        /// <summary>
        /// An index past the end gives a default stat (stat 0, rating 0), which lets arrays of
        /// different lengths be combined. The index is a byte, so it can never be negative.
        /// </summary>
        public EquipItemDisplayStat this[byte index]
        {
            get
            {
                if (index >= 0 && index < this.characteristics.Length)
                    return this.characteristics[index];
                else
                {
                    return default(EquipItemDisplayStat);
                }
            }
        }

        public int Length => characteristics != null ? characteristics.Length : 0;

        #region "Operators"

        /// <summary>
        /// Subtracts element by element up to the longer length. Positions missing from the shorter
        /// operand count as zero. For example, three stats minus two stats gives a third result
        /// equal to stats1's third entry.
        /// </summary>
        public static EquipItemStats operator -(EquipItemStats stats1, EquipItemStats stats2)
        {
            int numberOfStats = stats1.characteristics.Length > stats2.characteristics.Length ? stats1.characteristics.Length : stats2.characteristics.Length;
            EquipItemDisplayStat[] resultStats = new EquipItemDisplayStat[numberOfStats];
            for (byte i = 0; i < numberOfStats; i++)
            {
                resultStats[i] = stats1[i] - stats2[i];
            }
            return new EquipItemStats(resultStats);
        }

        /// <summary>
        /// Adds element by element in the same way as subtraction, using the longer length. Each
        /// result takes its rating from the right operand.
        /// </summary>
        public static EquipItemStats operator +(EquipItemStats stats1, EquipItemStats stats2)
        {
            int numberOfStats = stats1.characteristics.Length > stats2.characteristics.Length ? stats1.characteristics.Length : stats2.characteristics.Length;
            EquipItemDisplayStat[] resultStats = new EquipItemDisplayStat[numberOfStats];
            for (byte i = 0; i < numberOfStats; i++)
            {
                resultStats[i] = stats1[i] + stats2[i];
            }
            return new EquipItemStats(resultStats);
        }

        #endregion

        public EquipItemStats Add(EquipItemStats stats2) { return this + stats2; }

        public EquipItemStats Substract(EquipItemStats stats2) { return this - stats2; }
    }

    public struct EquipItemDisplayStat
    {
        #region Fields

        public float stat;
        public float statRating;

        #endregion

        /// <summary>
        /// A rating of 0 is stored as 1. A default-constructed value skips this constructor and
        /// keeps rating 0.
        /// </summary>
        public EquipItemDisplayStat(float stat, float statRating)
        {
            this.stat = stat;
            this.statRating = (statRating == 0) ? 1 : statRating;
        }

        #region Operators

        /// <summary>
        /// The sum keeps the right operand's rating, while the difference below keeps the left
        /// operand's rating.
        /// </summary>
        public static EquipItemDisplayStat operator +(EquipItemDisplayStat stat1, EquipItemDisplayStat stat2)
        {
            return new EquipItemDisplayStat(stat1.stat + stat2.stat, stat2.statRating);
        }
        public static EquipItemDisplayStat operator -(EquipItemDisplayStat stat1, EquipItemDisplayStat stat2)
        {
            return new EquipItemDisplayStat(stat1.stat - stat2.stat, stat1.statRating);
        }

        #endregion
    }

    /// <summary>
    /// One craft or upgrade step: the required materials, an arsenal category, a price record id,
    /// and the hard and soft currency costs.
    /// </summary>
    public struct Recipe
    {
        public Recipe(MaterialAmount[] materialRequirements, int arsenalCategory, ulong priceId, int hardCurrency, int softCurrency) : this()
        {
            this.MaterialRequirements = materialRequirements;
            this.ArsenalCategory = arsenalCategory;
            this.PriceId = priceId;
            this.HardCurrency = hardCurrency;
            this.SoftCurrency = softCurrency;
        }

        #region Fields

        public MaterialAmount[] MaterialRequirements { get; private set; }

        public int ArsenalCategory { get; private set; }

        public int HardCurrency { get; private set; }

        public int SoftCurrency { get; private set; }

        public ulong PriceId { get; private set; }

        #endregion

        /// <summary>
        /// Builds a multi-line debug text. The header holds the costs and ids, and then there is
        /// one line per required material with its name, price id and amount. MaterialRequirements
        /// must not be null, since the loop reads it directly.
        /// </summary>
        public override string ToString()
        {
            string recipe = string.Format("Recipe: \nPriceId = {0};\nHardCurrencyCost = {1};\nSoftCurrencyCost = {2};\nArsenalCategory = {3};\n",
                PriceId, HardCurrency, SoftCurrency, ArsenalCategory);
            foreach (MaterialAmount material in MaterialRequirements)
            {
                recipe += string.Format("{0}: Price = {1}(amount = {2})\n",
                    material.Name, material.Price.PriceId, material.Amount);
            }
            return recipe;
        }
    }

    /// <summary>
    /// One leasing option: how much currency it costs and for how long.
    /// </summary>
    public struct LeaseRecipe
    {
        public LeaseRecipe(int currencyAmount, int duration, ulong priceId) : this()
        {
            this.CurrencyAmount = currencyAmount;
            // The duration is given in whole seconds. For example, 3600 becomes one hour.
            this.Duration = TimeSpan.FromSeconds(duration);
            this.PriceId = priceId;
        }

        #region Fields

        public ulong PriceId { get; private set; }

        public int CurrencyAmount { get; private set; }

        public TimeSpan Duration { get; private set; }

        #endregion
    }

    /// <summary>
    /// Pairs an extractor id with the slot it occupies.
    /// </summary>
    public struct ExtractorInfo
    {
        public ulong id;
        public int slot;

        public ExtractorInfo(ulong id, int slot)
        {
            this.id = id;
            this.slot = slot;
        }
    }

    public static class UiExtensions
    {
        //---------------------------------------------------
        public static GameObject FindChildObject(this Transform transform, string path)
        {
            Transform child = transform.Find(path);
            if (child == null)
            {
                Debug.LogErrorFormat("Game object '{0}': Cannot find child object '{1}'",
                                     transform.gameObject.name,
                                     path);
            }

            return child.gameObject;
        }

        //---------------------------------------------------
        public static GameObject FindChildObject(this GameObject go, string path)
        {
            Transform child = go.transform.Find(path);
            if (child == null)
            {
                Debug.LogErrorFormat("Game object '{0}': Cannot find child object '{1}'",
                                     go.name,
                                     path);
            }

            return child.gameObject;
        }

        //---------------------------------------------------
        public static GameObject FindChildObject(this MonoBehaviour go, string path)
        {
            Transform child = go.transform.Find(path);
            if (child == null)
            {
                Debug.LogErrorFormat("Game object '{0}': Cannot find child object '{1}'",
                                     go.name,
                                     path);
            }

            return child.gameObject;
        }

        //---------------------------------------------------
        public static TComp FindChildComponent<TComp>(this GameObject go, string path)
        {
            Transform child = go.transform.Find(path);
            if (child == null)
            {
                Debug.LogErrorFormat("Game object '{0}': Cannot find child object '{1}'",
                                     go.name,
                                     path);
            }

            TComp result = child.GetComponent<TComp>();
            if (result == null)
            {
                throw new NullReferenceException(string.Format("Game object '{0}': Cannot find child object's component '{2}' at path '{1}'",
                                                               go.name,
                                                               path,
                                                               typeof(TComp).ToString()));
            }

            return result;
        }

        //---------------------------------------------------
        public static TComp FindChildComponent<TComp>(this Transform transform, string path)
        {
            Transform child = transform.Find(path);
            if (child == null)
            {
                Debug.LogErrorFormat("Game object '{0}': Cannot find child object '{1}'",
                                     transform.name,
                                     path);
            }

            TComp result = child.GetComponent<TComp>();
            if (result == null)
            {
                throw new NullReferenceException(string.Format("Game object '{0}': Cannot find child object's component '{2}' at path '{1}'",
                                                               transform.name,
                                                               path,
                                                               typeof(TComp).ToString()));
            }

            return result;
        }


        /// <summary>
        /// Swaps the two images' sprites, using a temporary variable to hold the first one.
        /// </summary>
        public static void SwapSprites(this UnityEngine.UI.Image image1, UnityEngine.UI.Image image2)
        {
            Sprite tempSprite = image1.sprite;
            image1.sprite = image2.sprite;
            image2.sprite = tempSprite;
        }

        /// <summary>
        /// Converts 1 to 3999 to a Roman numeral and throws for any other value. It peels off
        /// thousands, then for each decimal digit it splits off a five-count (D, L or V) and a
        /// remainder. For example, 1994 gives M, then CM (900), then XC (90), then IV (4), so the
        /// result is MCMXCIV.
        /// </summary>
        public static string ToRomanString(this int num)
        {
            if (num < 1 || num > 3999)
                throw new NotImplementedException("Value must be in a range 0 - 3999");

            StringBuilder result = new StringBuilder(10);
            int m = num / 1000; //M, 1000
            num -= m * 1000;

            for (int i = 0; i < m; i++)
                result.Append('M');

            int d = num / 500; // D, 500
            num -= d * 500;
            int c = num / 100;  //C, 100
            num -= c * 100;
            // When the hundreds digit is 9 (five-count 1 and remainder 4), it writes CM and clears
            // the remainder. When the digit is 4, the five-count is 0 and nothing is written here.
            // The else branch writes D for digits 5 to 8.
            if (c == 4)
            {
                if (d != 0)
                {
                    result.Append('C');
                    result.Append('M');
                    c -= 4;
                }
            }
            else
            {
                for (int i = 0; i < d; i++)
                    result.Append('D');
            }

            if (c < 4)
            {
                for (int i = 0; i < c; i++)
                    result.Append('C');
            }
            else
            {
                // Reached only for the digit 4 with no D. It writes a single C followed by D, so
                // 400 becomes CD.
                for (int i = c; i > 3; i--)
                    result.Append('C');

                result.Append('D');
            }

            int l = num / 50; // L, 50
            num -= l * 50;
            int x = num / 10;
            num -= x * 10;
            // The tens use the same scheme as the hundreds: a digit of 9 writes XC, a digit of 4
            // falls through to write XL, and digits 5 to 8 write L followed by X characters.
            if (x == 4)
            {
                if (l != 0)
                {
                    result.Append('X');
                    result.Append('C');
                    x -= 4;
                }
            }
            else
            {
                for (int i = 0; i < l; i++)
                    result.Append('L');
            }

            if (x < 4)
            {
                for (int i = 0; i < x; i++)
                    result.Append('X');
            }
            else
            {
                for (int i = x; i > 3; i--)
                    result.Append('X');
                result.Append('L');
            }

            int v = num / 5; // V, 5
            num -= v * 5;
            if (num == 4)
            {
                if (v != 0)
                {
                    result.Append('I');
                    result.Append('X');
                    num -= 4;
                }
            }
            else
            {
                for (int i = 0; i < v; i++)
                    result.Append('V');
            }

            if (num < 4)
            {
                for (int i = 0; i < num; i++)
                    result.Append('I');
            }
            else
            {
                for (int i = num; i > 3; i--)
                    result.Append('I');

                result.Append('V');
            }

            return result.ToString();
        }
    }

    /// <summary>
    /// Holds a catalog category's id, its display name and the names of its small and large icon
    /// images.
    /// </summary>
    public class CategoryInfo
    {
        public ulong Id;
        public string Name;
        public string SmallIconImageName;
        public string BigIconImageName;
    }

    /// <summary>
    /// One way to buy a bundle, with its hard and soft currency amounts.
    /// </summary>
    public class PurchaseOptionInfo
    {
        public ulong BundleId;
        public int HardAmount;
        public int SoftAmount;
    }

    /// <summary>
    /// Holds the experience needed for a level and the id of the price record that goes with it.
    /// </summary>
    public struct LevelUpRequirementInfo
    {
        public LevelUpRequirementInfo(int experience, ulong priceId) : this()
        {
            experienceRequirement = experience;
            this.priceId = priceId;
        }

        public int experienceRequirement { get; private set; }

        public ulong priceId { get; private set; }
    }
}
