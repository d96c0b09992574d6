/*
 * Builds and caches the client's item catalogue from the lobby's item tables: equipment, craft
 * materials, extractors, chest bundles, leagues, level-up costs and maps. The constructor
 * publishes the object as Instance and hands it to SingletonManager.AddInitializator. Initialize
 * only prepares joined ES queries and wraps them in private delegates, so it must run before
 * Reload, which invokes those delegates without a null check. Reload first resolves the special
 * item ids (currencies, experience, level, arsenal group), because recipes, equip levels and
 * level-up costs compare against them. Later lookups read either the sorted cached lists or
 * LobbyNet.instance.Items directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Common;
using ES;
using Common.Debug;
using GameClient.UI;
using GameClient.UI.MainMenu;
using GameClient.Network;
using UnityEngine.UI;
using GameClient;

namespace GameClient.UI.MainMenu
{
    /// <summary>
    /// The public properties have private setters, so only Reload changes the catalogue. After the
    /// first fill, fillAllItems clears the four item lists instead of replacing them, so a caller
    /// holding one of those list references sees the reloaded contents.
    /// </summary>
    public class ItemsManager : IInitializator
    {
        /// <summary>
        /// Assigned by the constructor, so the most recently constructed manager wins.
        /// GetLevelUpInfo reads LevelId and ExperienceId through Instance, so it relies on Instance
        /// being the object that is reloading.
        /// </summary>
        public static ItemsManager Instance;
        public static bool isInited;

        /// <summary>
        /// Stays null until the first Reload. It holds every item that has a slot and is not a
        /// material or an extractor. It is sorted so that SearchItemInCollection can binary-search
        /// it.
        /// </summary>
        public System.Collections.Generic.List<EquipItemInfo> EquipItems { get; private set; }
        /// <summary>
        /// Items in the "material" category, sorted for the binary search in GetItemInfoById.
        /// </summary>
        public System.Collections.Generic.List<CraftMaterial> CraftMaterials { get; private set; }
        /// <summary>
        /// Entries are bundles in the "chest_pack" bundle category, keyed by bundle id rather than
        /// item id.
        /// </summary>
        public System.Collections.Generic.List<ChestItemInfo> ChestItems { get; private set; }
        /// <summary>
        /// One entry for each extractor-category item that has a matching extractor row. This list
        /// is not sorted.
        /// </summary>
        public System.Collections.Generic.List<ExtractorInfo> ExtractorsInfo { get; private set; }
        /// <summary>
        /// Built by FillMapsInfo, which pairs each map row with the required-level row at the same
        /// index.
        /// </summary>
        public MapInfo[] MapsInfo { get; private set; }

        /// <summary>
        /// Indexed by target level. Slots 0 and 1 hold a zero requirement. See GetLevelUpInfo.
        /// </summary>
        public LevelUpRequirementInfo[] LevelUpRequirements { get; private set; }
        /// <summary>
        /// This id and the ids below stay 0 until fillItemNames finds an item in the matching
        /// category. If a category has several members, the last one visited wins.
        /// </summary>
        public ulong UpgradePointsId { get; private set; }
        public ulong HardCurrencyId { get; private set; }
        public ulong SoftCurrencyId { get; private set; }
        public ulong ArsenalGroupId { get; private set; }
        public ulong ExperienceId { get; private set; }
        public ulong LevelId { get; private set; }

        /// <summary>
        /// Indexed directly by league id. Slot 0 is never filled.
        /// </summary>
        public League[] LeaguesInfo { get; private set; }

        public Dictionary<ItemRarity, Sprite> ItemRaritySprites { get; private set; }

        /// <summary>
        /// Chest content uses this to derive the extra draws a bundle unit can give. With
        /// minimumCount 10, the extra is 100 - 10 = 90. If minimumCount exceeds 100, the extra is
        /// clamped to 0.
        /// </summary>
        private const uint MaxPointsForItemsInChest = 100;
        private const string itemsRarityTexturepackPath = "Sprites/UI/main_menu/rarityIcons";

        /// <summary>
        /// Flag masks. An item matches the group if any of its slot bits falls inside the mask.
        /// </summary>
        public readonly EquipmentSlot clothesSlots = EquipmentSlot.Clothes1 | EquipmentSlot.Clothes2 | EquipmentSlot.Clothes3;
        public readonly EquipmentSlot weaponSlots = EquipmentSlot.Weapon0 | EquipmentSlot.Weapon1;

        /// <summary>
        /// Both stay null until Initialize assigns them. Reload calls them directly.
        /// </summary>
        private System.Action fillItemNames;
        private System.Action fillAllItems;

        /// <summary>
        /// Lookup delegates built in Initialize over the prepared queries. The public wrappers
        /// check them for null, warn, and return null while they are unassigned.
        /// </summary>
        private System.Func<ulong, Recipe> getCraftRecipeById;
        private System.Func<ulong, LeaseRecipe[]> getLeaseRecipes;
        System.Func<ulong, string> getCategoryByIdQuery;
        System.Func<ulong, List<PriceContent>> getPriceContentByBundleIdQuery;
        System.Func<ulong, List<ulong>> getBundlesByCurrencyIdQuery;
        System.Func<ulong, List<RandomItemPossession>> getBundleUnitContentByBundleQuery;

        public ItemsManager()
        {
            // Any earlier manager stops being reachable through Instance once this runs.
            Instance = this;
            SingletonManager.AddInitializator(this);
        }

        /// <summary>
        /// Prepares four joined queries once and captures them in closures. No table data is read
        /// here; reading happens only when a delegate is invoked, so every lookup sees the table
        /// contents of that moment.
        /// </summary>
        public void Initialize()
        {
            // Joins each PriceContent row to its currency Item and to the Price it belongs to. The
            // callback receives each (priceContent, currency, price) triple. Five of the delegates
            // below share this query.
            var priceContentQuery = new ES.Query()
                .Join<Common.ItemTables>().Components<Common.PriceContent>(ts => ts.priceContent)
                .Join<Common.ItemTables>(ts => ts.priceContent, c => c.currency).Components<Common.Item>(ts => ts.item)
                .JoinTo1<Common.ItemTables>(ts => ts.priceContent, c => c.price).Components<Common.Price>(ts => ts.price)
                .Prepare(Singleton.Instance.QueryExecutor);

            // Joins each bundle-category membership to its BundleCategory and its Bundle.
            // fillAllItems uses it to pick out chest bundles.
            var fillBundleItemsQuery = new ES.Query()
                .Join<Common.ItemTables>().Components<Common.BundleCategoryMembership>(ts => ts.bundleCategoryMembership)
                .Join<Common.ItemTables>(ts => ts.bundleCategoryMembership, c => c.category).Components<Common.BundleCategory>(ts => ts.bundleCategory)
                .JoinTo1<Common.ItemTables>(ts => ts.bundleCategoryMembership, c => c.bundle).Components<Common.Bundle>(ts => ts.bundle)
                .Prepare(Singleton.Instance.QueryExecutor);

            // Joins each CategoryMembership to its Category, which gives (item, category name)
            // pairs.
            var categoryMembershipQuery = new ES.Query()
                .Join<Common.ItemTables>().Components<Common.CategoryMembership>(ts => ts.categoryMembership)
                .Join<Common.ItemTables>(ts => ts.categoryMembership, c => c.category).Components<Common.Category>(ts => ts.category)
                .Prepare(Singleton.Instance.QueryExecutor);

            // Joins each BundleUnitContent to its BundleUnit. Chest content is built from these
            // pairs.
            var bundleUnitContentQuery = new ES.Query()
                .Join<Common.ItemTables>().Components<Common.BundleUnitContent>(ts => ts.bundleUnitContent)
                .Join<Common.ItemTables>(ts => ts.bundleUnitContent, c => c.bundleUnit).Components<Common.BundleUnit>(ts => ts.bundleUnit)
                .Prepare(Singleton.Instance.QueryExecutor);

            // Scans every membership row. If an item belongs to several categories, the name from
            // the last matching row is returned. The result is null when the item has none.
            getCategoryByIdQuery = delegate (ulong itemId)
            {
                string result = null;
                categoryMembershipQuery.Exec(null,
                LobbyNet.instance.Items,
                LobbyNet.instance.Items,
                delegate (object gs,
                    ulong categoryMembershipId,
                    ref Common.CategoryMembership categoryMembership,
                    ulong categoryId,
                    ref Common.Category category)
                {
                    if (categoryMembership.item == itemId)
                    {
                        result = category.name;
                    }
                });
                return result;
            };

            // Collects every price-content row of every price attached to the bundle. A bundle
            // with two prices therefore yields the rows of both.
            getPriceContentByBundleIdQuery = delegate (ulong bundleId)
            {
                System.Collections.Generic.List<PriceContent> result = new System.Collections.Generic.List<PriceContent>();
                priceContentQuery.Exec(
                    null,
                    LobbyNet.instance.Items,
                    LobbyNet.instance.Items,
                    LobbyNet.instance.Items,
                    delegate (object gs,
                       ulong priceContentId,
                       ref Common.PriceContent priceContent,
                       ulong currencyId,
                       ref Common.Item currency,
                       ulong priceId,
                       ref Common.Price price)
                    {
                        if (price.bundle == bundleId)
                        {
                            result.Add(priceContent);
                        }
                    }
                    );
                return result;
            };

            // Reverse lookup: collects the bundles whose price contains the given currency item. A
            // bundle is added once per matching row, so it can appear more than once.
            getBundlesByCurrencyIdQuery = delegate (ulong curId)
            {
                System.Collections.Generic.List<ulong> result = new System.Collections.Generic.List<ulong>();
                priceContentQuery.Exec(
                    null,
                    LobbyNet.instance.Items,
                    LobbyNet.instance.Items,
                    LobbyNet.instance.Items,
                    delegate (object gs,
                       ulong priceContentId,
                       ref Common.PriceContent priceContent,
                       ulong currencyId,
                       ref Common.Item currency,
                       ulong priceId,
                       ref Common.Price price)
                    {
                        if (priceContent.currency == curId)
                        {
                            result.Add(price.bundle);
                        }

                    }
                    );
                return result;
            };

            // Finds the craft bundle for an item and turns its price into a Recipe. The craft
            // bundle is the first bundleContent row containing the item whose bundle is not one of
            // the item's upgrade bundles. If no such row exists, craftRecipeBundleId stays 0, and
            // the price scan then matches only prices whose bundle is 0.
            getCraftRecipeById = delegate (ulong id)
            {
                int hardCurrency = 0;
                int softCurrency = 0;
                ulong craftRecipePriceId = 0;
                ulong craftRecipeBundleId = 0;
                System.Collections.Generic.List<ulong> bundlesWithThisItem = new System.Collections.Generic.List<ulong>();
                System.Collections.Generic.List<MaterialAmount> materialRequirements = new System.Collections.Generic.List<MaterialAmount>();
                Common.BundleUpgrade[] bundleUpgradeData = LobbyNet.instance.Items.bundleUpgrade.data;
                int bundleUpgradeCount = LobbyNet.instance.Items.bundleUpgrade.Count;
                // Upgrade bundles also list the item, so they are collected first and excluded
                // from the craft-bundle search.
                for (int i = 0; i < bundleUpgradeCount; i++)
                {
                    if (bundleUpgradeData[i].item == id)
                    {
                        bundlesWithThisItem.Add(bundleUpgradeData[i].bundle);
                    }
                }
                Common.BundleContent[] bundleContentData = LobbyNet.instance.Items.bundleContent.data;
                int bundleContentCount = LobbyNet.instance.Items.bundleContent.Count;
                for (int i = 0; i < bundleContentCount; i++)
                {
                    if (bundleContentData[i].item == id && !bundlesWithThisItem.Contains(bundleContentData[i].bundle))
                    {
                        // An item sold by lease gets a default Recipe here. Lease items are priced
                        // by getLeaseRecipes instead.
                        if (bundleContentData[i].leaseDuration != 0)
                        {
                            ClientMonitor.logger.Warning(LogTag.Gameplay, "Returned default Recipe, because of try to search craft recipe for lease item " + id);
                            return new Recipe();
                        }
                        craftRecipeBundleId = bundleContentData[i].bundle;
                        break;
                    }
                }
                // Splits the craft price into hard currency, soft currency and material
                // requirements. Every other currency counts as a material. If the bundle has
                // several prices, craftRecipePriceId ends up as the last matching price, and a
                // later currency amount overwrites an earlier one.
                priceContentQuery.Exec(
                null,
                LobbyNet.instance.Items,
                LobbyNet.instance.Items,
                LobbyNet.instance.Items,
                delegate (object gs,
                   ulong priceContentId,
                   ref Common.PriceContent priceContent,
                   ulong materialId,
                   ref Common.Item material,
                   ulong priceId,
                   ref Common.Price price)
                {
                    if (craftRecipeBundleId == price.bundle)
                    {
                        craftRecipePriceId = priceId;
                        if (materialId == HardCurrencyId)
                        {
                            hardCurrency = priceContent.amount;
                        }
                        else if (materialId == SoftCurrencyId)
                        {
                            softCurrency = priceContent.amount;
                        }
                        else
                        {
                            materialRequirements.Add(new MaterialAmount(new CraftMaterial(materialId, material.name), priceContent.amount));
                        }
                    }
                }
            );

                // The arsenal group comes from the bundle's requirements, not its price. The cast
                // keeps only the low 16 bits of the amount, and a later matching requirement
                // overwrites an earlier one.
                var bundleRequirementList = GetBundleRequirementsByBundle(craftRecipeBundleId);
                ushort arsenalGroup = 0;
                foreach (var bundleRequirement in bundleRequirementList)
                {
                    if (bundleRequirement.item == ArsenalGroupId)
                    {
                        arsenalGroup = (ushort)bundleRequirement.amount;
                    }
                }
                return new Recipe(materialRequirements.ToArray(), arsenalGroup, craftRecipePriceId, hardCurrency, softCurrency);
            };

            // Builds one LeaseRecipe per hard-currency price row of each lease bundle that
            // contains the item. Each recipe pairs the price amount with that bundle's lease
            // duration. An empty array makes fillAllItems treat the item as craftable.
            getLeaseRecipes = delegate (ulong itemId)
            {
                System.Collections.Generic.List<LeaseRecipe> leaseRecipeList = new System.Collections.Generic.List<LeaseRecipe>();
                Common.BundleContent[] bundleContentData = LobbyNet.instance.Items.bundleContent.data;
                int bundleContentCount = LobbyNet.instance.Items.bundleContent.Count;

                for (int i = 0; i < bundleContentCount; i++)
                {
                    if (bundleContentData[i].item == itemId && bundleContentData[i].leaseDuration != 0)
                    {
                        priceContentQuery.Exec(
                        null,
                        LobbyNet.instance.Items,
                        LobbyNet.instance.Items,
                        LobbyNet.instance.Items,
                        delegate (object gs,
                        ulong priceContentId,
                        ref Common.PriceContent priceContent,
                        ulong itId,
                        ref Common.Item item,
                        ulong priceId,
                        ref Common.Price price)
                        {
                            // The callback reads the loop variable i. It refers to the current
                            // bundleContent row as long as Exec runs the callback before the loop
                            // moves on.
                            if (price.bundle == bundleContentData[i].bundle)
                            {
                                if (priceContent.currency != HardCurrencyId)
                                {
                                    ClientMonitor.logger.Warning(LogTag.Gameplay, "Lease item can be bought for hard currency only, itemId = " + itemId
                                        + "price = " + priceId);
                                    // This return leaves the callback for this price row only. The
                                    // scan continues with the remaining rows.
                                    return;
                                }
                                leaseRecipeList.Add(new LeaseRecipe(priceContent.amount, bundleContentData[i].leaseDuration, priceId));
                            }
                        }
                    );
                    }
                }
                // Compares every pair of recipes. Two recipes with the same PriceId mean one price
                // carried more than one hard-currency row. The code logs a warning for each such
                // pair but keeps both recipes.
                for (int recipeIterator = 0; recipeIterator < leaseRecipeList.Count - 1; recipeIterator++)
                {
                    for (int priceItarator = recipeIterator + 1; priceItarator < leaseRecipeList.Count; priceItarator++)
                    {
                        if (leaseRecipeList[recipeIterator].PriceId == leaseRecipeList[priceItarator].PriceId)
                        {
                            ClientMonitor.logger.Warning(LogTag.Gameplay, "There must be hardCurrency item in lease bundle only. priceId = " + leaseRecipeList[recipeIterator].PriceId);
                        }
                    }
                }
                return leaseRecipeList.ToArray();
            };

            // For each bundle unit of the chest bundle, every BundleUnitContent row points to an
            // inner bundle. The items of that inner bundle become possible drops, each with a
            // min..max amount range.
            getBundleUnitContentByBundleQuery = delegate (ulong bundleId)
            {
                System.Collections.Generic.List<RandomItemPossession> randomItemsPossession = new System.Collections.Generic.List<RandomItemPossession>();
                bundleUnitContentQuery.Exec(
                null,
                LobbyNet.instance.Items,
                LobbyNet.instance.Items,
                delegate (object gs,
                    ulong bundleUnitContentId,
                    ref Common.BundleUnitContent bundleUnitContent,
                    ulong bundleUnitId,
                    ref Common.BundleUnit bundleUnit)
                {
                    if (bundleId == bundleUnit.bundle)
                    {
                        System.Collections.Generic.List<Common.BundleContent> bundleContentList = GetBundleContentByBundleId(bundleUnitContent.bundle);
                        System.Collections.Generic.Dictionary<BaseItemInfo, long> maxItems = new System.Collections.Generic.Dictionary<BaseItemInfo, long>();
                        System.Collections.Generic.Dictionary<BaseItemInfo, long> minItems = new System.Collections.Generic.Dictionary<BaseItemInfo, long>();
                        for (int i = 0; i < bundleContentList.Count; i++)
                        {
                            long additionalValue;
                            additionalValue = (long)MaxPointsForItemsInChest - bundleUnit.minimumCount;
                            if (additionalValue < 0)
                            {
                                additionalValue = 0;
                            }
                            // Category names decide materials and chests. Every other item falls
                            // back to classification by its slot mask below.
                            string category = GetCategoryByItemId(bundleContentList[i].item);
                            ItemCategory itemCategory = ItemCategory.HasNotCategory;
                            GameClient.Resources.ResourceType resourceType = GameClient.Resources.ResourceType.General;
                            bool isSpecified = true;

                            switch (category)
                            {
                                case "material":
                                    itemCategory = ItemCategory.CraftMaterial;
                                    resourceType = GameClient.Resources.ResourceType.Materials;
                                    break;
                                case "chest":
                                    itemCategory = ItemCategory.Chest;
                                    resourceType = GameClient.Resources.ResourceType.Chests;
                                    break;
                                default:
                                    isSpecified = false;
                                    break;
                            }

                            // On an unknown id, GetItemById returns a default Item. Its name and
                            // slot mask then flow into the entry unchanged.
                            Item item = GetItemById(bundleContentList[i].item);

                            // The weapon checks need an exact mask match. The clothes and
                            // consumable checks match if any of their bits is set. A mask that
                            // matches none of them leaves the General type and the HasNotCategory
                            // category.
                            if (!isSpecified)
                                if (item.slotMask == EquipmentSlot.MainWeapon)
                                {
                                    resourceType = GameClient.Resources.ResourceType.Weapon;
                                    itemCategory = ItemCategory.PrimaryWeapon;
                                }
                                else if (item.slotMask == EquipmentSlot.SecondaryWeapon)
                                {
                                    resourceType = GameClient.Resources.ResourceType.Weapon;
                                    itemCategory = ItemCategory.SecondaryWeapon;
                                }
                                else if ((item.slotMask & (EquipmentSlot.Clothes1 | EquipmentSlot.Clothes2 | EquipmentSlot.Clothes3)) != 0)
                                {
                                    resourceType = GameClient.Resources.ResourceType.Clothes;
                                    itemCategory = ItemCategory.Armor;
                                }
                                else if ((item.slotMask & (EquipmentSlot.Consumable1 | EquipmentSlot.Consumable2 | EquipmentSlot.Consumable3 | EquipmentSlot.Consumable4)) != 0)
                                {
                                    resourceType = GameClient.Resources.ResourceType.Consumables;
                                    itemCategory = ItemCategory.Consumables;
                                }

                            BaseItemInfo newItem = new BaseItemInfo(bundleContentList[i].item, item.name,
                                                                    item.slotMask, resourceType, itemCategory);
                            
                            maxItems[newItem] = bundleContentList[i].amount * bundleUnit.minimumCount;
                            minItems[newItem] = bundleContentList[i].amount * (bundleUnit.minimumCount + additionalValue / bundleUnitContent.value);

                            // minAmount = amount × minimumCount, and maxAmount = amount ×
                            // floor(minimumCount + extra / value). Example with amount 2,
                            // minimumCount 10 and value 30: the extra is 90 and 90/30 = 3, so the
                            // range is 20..26.
                            uint minAmount = (uint) (bundleContentList[i].amount * bundleUnit.minimumCount);
                            uint maxAmount = (uint) bundleContentList[i].amount * (uint) Math.Floor(bundleUnit.minimumCount + (float) additionalValue / bundleUnitContent.value);

                            RandomItemPossession possession = new RandomItemPossession(newItem, minAmount, maxAmount);

                            // An equal possession may already exist from another bundle unit or
                            // row. In that case the existing range is narrowed to the overlap: min
                            // is raised and max is lowered, and no new entry is added.
                            if (randomItemsPossession.Contains(possession))
                            {
                                if (randomItemsPossession[randomItemsPossession.IndexOf(possession)].MinAmount < minAmount)
                                    randomItemsPossession[randomItemsPossession.IndexOf(possession)].MinAmount = minAmount;
                                if (randomItemsPossession[randomItemsPossession.IndexOf(possession)].MaxAmount > maxAmount)
                                    randomItemsPossession[randomItemsPossession.IndexOf(possession)].MaxAmount = maxAmount;
                                continue;
                            }

                            randomItemsPossession.Add(new RandomItemPossession(newItem, minAmount, maxAmount));
                        }
                    }
                });
                return randomItemsPossession;
            };

            // Resolves the special item ids from category names. Categories not listed in the
            // switch are ignored. This has to run before fillAllItems, whose recipe and
            // equip-level lookups compare against these ids.
            fillItemNames = delegate
            {
                categoryMembershipQuery.Exec(null,
                LobbyNet.instance.Items,
                LobbyNet.instance.Items,
                delegate (object gs,
                    ulong categoryMembershipId,
                    ref Common.CategoryMembership categoryMembership,
                    ulong categoryId,
                    ref Common.Category category)
                {
                    switch (category.name)
                    {
                        case "upgrade_points":
                            UpgradePointsId = categoryMembership.item;
                            break;
                        case "hard_currency":
                            HardCurrencyId = categoryMembership.item;
                            break;
                        case "soft_currency":
                            SoftCurrencyId = categoryMembership.item;
                            break;
                        case "arsenal_group":
                            ArsenalGroupId = categoryMembership.item;
                            break;
                        case "experience":
                            ExperienceId = categoryMembership.item;
                            break;
                        case "level":
                            LevelId = categoryMembership.item;
                            break;
                    }
                });
            };

            fillAllItems = delegate
            {
                // The first call creates the lists. Later calls clear the same instances, so the
                // contents are replaced while the list objects stay the same.
                if (EquipItems == null)
                {
                    this.ExtractorsInfo = new List<ExtractorInfo>();
                    this.CraftMaterials = new List<CraftMaterial>();
                    this.EquipItems = new List<EquipItemInfo>();
                    this.ChestItems = new List<ChestItemInfo>();
                }
                else
                {
                    this.CraftMaterials.Clear();
                    this.ExtractorsInfo.Clear();
                    this.EquipItems.Clear();
                    this.ChestItems.Clear();
                }

                // data and ids are parallel arrays. Row i of data has id ids[i], and only the
                // first Count entries are valid.
                Item[] itemsData = LobbyNet.instance.Items.item.data;
                ulong[] itemIds = LobbyNet.instance.Items.item.ids;
                int itemsCount = LobbyNet.instance.Items.item.Count;

                for (int i = 0; i < itemsCount; i++)
                {
                    bool isAdded = false;
                    string itemName = itemsData[i].name;
                    Common.EquipmentSlot itemSlot = itemsData[i].slotMask;

                    ItemCategory curItemCategory = ItemCategory.HasNotCategory;

                    // Runs a full membership scan for every item. The cost is items × memberships,
                    // and an item with several categories passes through the switch once for each
                    // of them.
                    categoryMembershipQuery.Exec(null,
                            LobbyNet.instance.Items,
                            LobbyNet.instance.Items,
                            delegate (object gs,
                        ulong categoryMembershipId,
                        ref Common.CategoryMembership categoryMembership,
                        ulong categoryId,
                        ref Common.Category category)
                    {
                        if (itemIds[i] == categoryMembership.item)
                        {
                            switch (category.name)
                            {
                                case "material":
                                    CraftMaterials.Add(new CraftMaterial(itemIds[i], itemName));
                                    isAdded = true;
                                    break;
                                // An extractor item is matched to the extractor row with the same
                                // id. It is marked as handled even when no such row exists, so it
                                // never becomes equipment.
                                case "extractor":
                                    ulong extractorId = categoryMembership.item;
                                    Extractor[] extractorData = LobbyNet.instance.Items.extractor.data;
                                    ulong[] extractorIds = LobbyNet.instance.Items.extractor.ids;
                                    int extractorsCount = LobbyNet.instance.Items.extractor.Count;
                                    for (int extractorIt = 0; extractorIt < extractorsCount; extractorIt++)
                                    {
                                        if (extractorId == extractorIds[extractorIt])
                                        {
                                            ExtractorsInfo.Add(new ExtractorInfo(extractorIds[extractorIt], extractorData[extractorIt].slot));
                                            break;
                                        }
                                    }
                                    isAdded = true;
                                    break;
                                // The weapon and grenade categories only set flags. These items
                                // still go through the equipment path below, provided they have a
                                // slot.
                                case "shotgun":
                                    curItemCategory = ItemCategory.PrimaryWeapon | ItemCategory.Shotgun;
                                    break;
                                case "assault_rifle":
                                    curItemCategory = ItemCategory.PrimaryWeapon | ItemCategory.AssaultRifle;
                                    break;
                                case "submachinegun":
                                    curItemCategory = ItemCategory.PrimaryWeapon | ItemCategory.SubmachineGun;
                                    break;
                                case "sniper_rifle":
                                    curItemCategory = ItemCategory.PrimaryWeapon | ItemCategory.SniperRifle;
                                    break;
                                case "grenade":
                                    curItemCategory = ItemCategory.Consumables | ItemCategory.Grenades;
                                    break;
                            }
                        }
                    });

                    // Only items that have a slot and were not taken as a material or an extractor
                    // become equipment. Items with no slot, such as currencies, are not cached
                    // here.
                    if (!isAdded && itemSlot != EquipmentSlot.None)
                    {
                        int equipLevel = GetEquipRequirementByItemId(itemIds[i]);
                        EquipItemInfo newItem = new EquipItemInfo(itemIds[i], itemName, itemSlot, equipLevel);

                        // A clothes slot overrides any category picked up from the membership
                        // scan. Other slots keep that category, or HasNotCategory if there was
                        // none.
                        if(itemSlot == EquipmentSlot.Clothes1)
                        {
                            curItemCategory = ItemCategory.Armor | ItemCategory.HeadEquipment;
                        }
                        else if (itemSlot == EquipmentSlot.Clothes2)
                        {
                            curItemCategory = ItemCategory.Armor | ItemCategory.BodyEquipment;
                        }
                        else if (itemSlot == EquipmentSlot.Clothes3)
                        {
                            curItemCategory = ItemCategory.Armor | ItemCategory.LegsEquipment;
                        }
                        newItem.ItemCategory = curItemCategory;

                        // Stats are per level. Level 1 is stored as it is. Each higher level is
                        // built by adding its row to the stored stats of the level below, so level
                        // n-1 has to be visited before level n. Example: Stats[2] =
                        // Stats[1].Add(levelStats[2]).
                        var statsList = GetItemStatsById(itemIds[i]);
                        if (statsList.Count == 0)
                        {
                            string errorMessage = "Item " + newItem.Name + ", " + newItem.Id + " hasn't display stats!";
                            ClientMonitor.logger.Trace(LogTag.Gameplay, errorMessage);
                        }
                        foreach (var stat in statsList)
                        {
                            if (stat.Key == 1)
                            {
                                newItem.Stats[1] = statsList[1];
                            }
                            else
                            {
                                newItem.Stats[stat.Key] = newItem.Stats[stat.Key - 1].Add(stat.Value);
                            }
                        }
                        // An item that has any lease recipe is wrapped as a LeaseEquipItemInfo.
                        // Only items with no lease recipe get a craft recipe.
                        var leaseRecipes = getLeaseRecipes(itemIds[i]);
                        if (leaseRecipes.Length == 0)
                        {
                            newItem.CraftRecipe = getCraftRecipeById(itemIds[i]);
                            EquipItems.Add(newItem);
                        }
                        else
                        {
                            EquipItems.Add(new LeaseEquipItemInfo(newItem, leaseRecipes));
                        }
                    }
                }

                // Chests are bundles, not items, so they are gathered from bundle categories
                // rather than from the item table.
                fillBundleItemsQuery.Exec(
                null,
                LobbyNet.instance.Items,
                LobbyNet.instance.Items,
                LobbyNet.instance.Items,
                (object gs,
                    ulong bundleCategoryMembershipId,
                    ref Common.BundleCategoryMembership bundleCategoryMembership,
                    ulong bundleCategoryId,
                    ref Common.BundleCategory bundleCategory,
                    ulong bundleId,
                    ref Common.Bundle bundle) =>
                {
                    if (bundleCategory.name == "chest_pack")
                    {
                        ChestItems.Add(new ChestItemInfo(bundleId, bundle.name));
                    }
                });

                // GetItemInfoById binary-searches these lists by Id. That works only if this sort
                // orders them by ascending Id. ExtractorsInfo is not sorted.
                EquipItems.Sort();
                ChestItems.Sort();
                CraftMaterials.Sort();

            };

            // Reports a small share of loading progress to MainCanvas.
            MainCanvas.AddProgress(0.01f);
        }

        /// <summary>
        /// Order matters: the special ids have to be set before the item lists, recipes and
        /// level-up costs that compare against them are built.
        /// </summary>
        public void Reload()
        {
            fillItemNames();
            fillAllItems();
            FillLeaguesInfo();
            GetLevelUpInfo();
            FillMapsInfo();
        }

        /// <summary>
        /// Uses exact equality, so an item whose mask has several bits matches only that exact
        /// combined mask.
        /// </summary>
        public List<EquipItemInfo> GetItemsBySlot(EquipmentSlot t)
        {
            return EquipItems.FindAll(w => w.Slot == t);
        }
        /// <summary>
        /// Linear scan over the valid rows. The result is empty when the item is in no bundle.
        /// </summary>
        public List<BundleContent> GetBundleContentByItemId(ulong itemId)
        {
            List<BundleContent> bundleContentList = new List<BundleContent>();
            Common.BundleContent[] bundlesContentData = LobbyNet.instance.Items.bundleContent.data;
            for (int i = 0, count = LobbyNet.instance.Items.bundleContent.Count; i < count; i++)
            {
                if(bundlesContentData[i].item == itemId)
                {
                    bundleContentList.Add(bundlesContentData[i]);
                }
            }
            return bundleContentList;
        }

        /// <summary>
        /// Linear scan returning every content row of the bundle, which is empty for an unknown
        /// bundle.
        /// </summary>
        public List<BundleContent> GetBundleContentByBundleId(ulong bundleId)
        {
            List<BundleContent> bundleContentList = new List<BundleContent>();
            Common.BundleContent[] bundlesContentData = LobbyNet.instance.Items.bundleContent.data;
            for (int i = 0, count = LobbyNet.instance.Items.bundleContent.Count; i < count; i++)
            {
                if (bundlesContentData[i].bundle == bundleId)
                {
                    bundleContentList.Add(bundlesContentData[i]);
                }
            }
            return bundleContentList;
        }

        /// <summary>
        /// Returns null before Initialize has run, and an empty list for a bundle that has no price
        /// rows.
        /// </summary>
        public List<PriceContent> GetPriceContentByBundleId(ulong bundleId)
        {
            if (getPriceContentByBundleIdQuery == null)
            {
                Debug.LogWarning("getBundlesByIdQuery == null");
                return null;
            }
            return getPriceContentByBundleIdQuery(bundleId);
        }

        public List<ulong> GetBundlesWithItemInPrice(ulong itemId)
        {
            if (getBundlesByCurrencyIdQuery == null)
            {
                Debug.LogWarning("getBundlesByCurrencyIdQuery == null");
                return null;
            }
            return getBundlesByCurrencyIdQuery(itemId);
        }

        /// <summary>
        /// The TryGetCopy result is ignored, so a missing id returns a default Item.
        /// </summary>
        public Item GetItemById(ulong itemId)
        {
            Item result;
            LobbyNet.instance.Items.item.TryGetCopy(itemId, out result);
            return result;
        }

        /// <summary>
        /// Returns the level of the first upgrade row for the bundle, or 1 when there is none.
        /// </summary>
        public int GetUpgradeLevelByBundle(ulong bundle)
        {
            int upgradeLevel = 1;
            BundleUpgrade resultBundleUpgrade;
            if (LobbyNet.instance.Items.bundleUpgrade.TryCopyFirst(bundleUp => bundleUp.bundle == bundle, out resultBundleUpgrade))
            {
                upgradeLevel = resultBundleUpgrade.level;
            }
            return upgradeLevel;
        }

        /// <summary>
        /// Checks chests, then materials, then equipment, and returns the first hit. Chest entries
        /// are keyed by bundle id, so an id found in more than one list resolves to the earliest
        /// list searched.
        /// </summary>
        public BaseItemInfo GetItemInfoById(ulong itemId)
        {
            BaseItemInfo result = null;
            result = SearchItemInCollection(itemId, ChestItems);
            if (result != null)
            {
                return result;
            }

            result = SearchItemInCollection(itemId, CraftMaterials);
            if (result != null)
            {
                return result;
            }

            result = SearchItemInCollection(itemId, EquipItems);
            if (result != null)
            {
                return result;
            }

            ClientMonitor.logger.Warning(LogTag.Gameplay, string.Format("Item {0} wasn't found", itemId), 0);

            return null;
        }

        /// <summary>
        /// Linear scan returning every requirement row of the bundle.
        /// </summary>
        public List<BundleRequirement> GetBundleRequirementsByBundle(ulong bundleId)
        {
            List<BundleRequirement> bundleRequirementList = new List<BundleRequirement>();
            Common.BundleRequirement[] bundleRequirementData = LobbyNet.instance.Items.bundleRequirement.data;
            for(int i = 0, count = LobbyNet.instance.Items.bundleRequirement.Count; i < count; i++)
            {
                if(bundleId == bundleRequirementData[i].bundle)
                {
                    bundleRequirementList.Add(bundleRequirementData[i]);
                }
            }
            return bundleRequirementList;
        }
        /// <summary>
        /// Returns null both before Initialize has run and when the item has no category.
        /// </summary>
        public string GetCategoryByItemId(ulong itemId)
        {
            if(getCategoryByIdQuery == null)
            {
                Debug.LogWarning("getCategoryByIdQuery == null");
                return null;
            }
            return getCategoryByIdQuery(itemId);
        }
        /// <summary>
        /// Returns null before Initialize has run. Otherwise it returns the aggregated drop ranges
        /// of the chest bundle.
        /// </summary>
        public List<RandomItemPossession> GetChestInsideContentByBundleId(ulong bundle)
        {
            if (getBundleUnitContentByBundleQuery == null)
            {
                Debug.LogWarning("getCategoryByIdQuery == null");
                return null;
            }

            return getBundleUnitContentByBundleQuery(bundle);

        }

        /// <summary>
        /// The required level is the amount of the first equip requirement whose requirement item
        /// is LevelId. It falls back to 1, so LevelId has to be resolved first.
        /// </summary>
        public int GetEquipRequirementByItemId(ulong itemId)
        {
            int result = 1;

            EquipRequirement resultEquipReq;
            if(LobbyNet.instance.Items.equipRequirement.TryCopyFirst(requirement => { return requirement.item == itemId && requirement.requirement == LevelId; }, out resultEquipReq))
            {
                result = resultEquipReq.amount;
            }
            return result;
        }

        /// <summary>
        /// A missing id yields a default Extract, because the TryGetCopy result is ignored.
        /// </summary>
        public Extract TryGetExtractByItemId(ulong itemId)
        {
            Extract result;
            LobbyNet.instance.Items.extract.TryGetCopy(itemId, out result);
            return result;
        }

        /// <summary>
        /// The TryGetCopy result is ignored, so an unknown bundle returns the name of a default
        /// Bundle.
        /// </summary>
        public string GetBundleNameById(ulong bundleId)
        {
            Bundle result;
            LobbyNet.instance.Items.bundle.TryGetCopy(bundleId, out result);
            return result.name;
        }

        /// <summary>
        /// Binary search by Id. It requires the collection to be in ascending Id order. Count and
        /// ElementAt take the indexer shortcut for lists. Example with ids [3,5,8,11] searching for
        /// 8: mid 1 holds 5 &lt; 8, so first becomes 2; mid 2 holds 8, which is returned.
        /// </summary>
        public TItemInfo SearchItemInCollection<TItemInfo>(ulong itemId, IEnumerable<TItemInfo> itemInfoCollection) where TItemInfo : BaseItemInfo
        {
            int last = itemInfoCollection.Count() - 1;
            int first = 0;
            int mid;
            if (itemInfoCollection.Count() == 0)
            {
                return default(TItemInfo);
            }
            // Ids outside the range of the first and last element are rejected without searching.
            if (itemInfoCollection.ElementAt(0).Id > itemId)
            {
                return default(TItemInfo);
            }
            if (itemInfoCollection.ElementAt(itemInfoCollection.Count() - 1).Id < itemId)
            {
                return default(TItemInfo);
            }
            // If the id is present, it stays within [first, last]. A mid value that is not smaller
            // than the id moves last down to mid without passing over the match.
            while (first < last)
            {
                mid = first + (last - first) / 2;
                if (itemId > itemInfoCollection.ElementAt(mid).Id)
                {
                    first = mid + 1;
                }
                else
                {
                    if (itemId == itemInfoCollection.ElementAt(mid).Id)
                    {
                        return itemInfoCollection.ElementAt(mid);
                    }
                    last = mid;
                }
            }
            // The loop ends with first == last, so this checks the one remaining candidate.
            if (itemInfoCollection.ElementAt(last).Id == itemId)
            {
                return itemInfoCollection.ElementAt(last);
            }
            return default(TItemInfo);
        }

        /// <summary>
        /// Maps each upgrade level of the item to the Recipe built from that level's upgrade bundle
        /// price. A level whose bundle has no price rows gets no entry.
        /// </summary>
        public System.Collections.Generic.Dictionary<int, Recipe> GetUpgradeRecipes(ulong itemId)
        {
            System.Collections.Generic.Dictionary<int, Recipe> recipies = new System.Collections.Generic.Dictionary<int, Recipe>();
            System.Collections.Generic.List<BundleUpgrade> itemUpgradeBundles = new System.Collections.Generic.List<BundleUpgrade>();
            // These totals are declared outside the loop and reset for each upgrade level.
            int softCurrencyAmount = 0;
            int hardCurrencyAmount = 0;

            Common.BundleUpgrade[] bundleUpgradeData = LobbyNet.instance.Items.bundleUpgrade.data;
            for (int i = 0; i < bundleUpgradeData.Length; i++)
            {
                if (bundleUpgradeData[i].item == itemId)
                {
                    itemUpgradeBundles.Add(bundleUpgradeData[i]);
                }
            }

            foreach (Common.BundleUpgrade curBundleUpgrade in itemUpgradeBundles)
            {
                softCurrencyAmount = 0;
                hardCurrencyAmount = 0;

                List<PriceContent> priceList = GetPriceContentByBundleId(curBundleUpgrade.bundle);
                System.Collections.Generic.List<MaterialAmount> materialRequirements = new System.Collections.Generic.List<MaterialAmount>();

                foreach (var curPrice in priceList)
                {
                    // Classifies by category before checking currency ids. Rows that are neither
                    // material nor one of the two currencies are ignored.
                    if (GetCategoryByItemId(curPrice.currency) == "material")
                    {
                        Item item = GetItemById(curPrice.currency);
                        CraftMaterial material = new CraftMaterial(curPrice.currency, item.name);
                        materialRequirements.Add(new MaterialAmount(material, curPrice.amount));
                    }
                    else if (curPrice.currency == HardCurrencyId)
                    {
                        hardCurrencyAmount = curPrice.amount;
                    }
                    else if (curPrice.currency == SoftCurrencyId)
                    {
                        softCurrencyAmount = curPrice.amount;
                    }
                }
                // Materials come only from priceList, so this holds exactly when priceList has
                // rows, which also keeps priceList[0] valid. The recipe's price id is taken from
                // the first row.
                if (materialRequirements.Count != 0 || priceList.Count != 0)
                {
                    // If two upgrade bundles share a level, the later one overwrites the earlier.
                    recipies[curBundleUpgrade.level] = new Recipe(materialRequirements.ToArray(), 0, priceList[0].price, hardCurrencyAmount, softCurrencyAmount);
                }
            }
            return recipies;
        }

        /// <summary>
        /// The array is sized count + 1 and indexed by league id, which assumes ids run from 1 to
        /// count. Example: 3 leagues with ids 1, 2 and 3 fill slots 1 to 3, and slot 0 stays
        /// default.
        /// </summary>
        private void FillLeaguesInfo()
        {
            var data = LobbyNet.instance.Items.league.data;
            var ids = LobbyNet.instance.Items.league.ids;
            var count = LobbyNet.instance.Items.league.Count;
            LeaguesInfo = new League[count + 1];
            for (int i = 0; i < count; i++)
            {
                if (ids[i] != 0)
                {
                    LeaguesInfo[ids[i]] = data[i];
                }
            }
        }

        /// <summary>
        /// Builds display stats per level from the eight characteristic/rating pairs of each row. A
        /// later row for the same level overwrites an earlier one.
        /// </summary>
        System.Collections.Generic.Dictionary<int, EquipItemStats> GetItemStatsById(ulong weaponId)
        {
            System.Collections.Generic.Dictionary<int, EquipItemStats> levelStats = new System.Collections.Generic.Dictionary<int, EquipItemStats>();
            Common.ItemDisplayStats[] data = LobbyNet.instance.Items.itemDisplayStats.data;
            for (int i = 0; i < data.Length; i++)
            {
                if (data[i].item == weaponId)
                {
                    levelStats[data[i].level] = new EquipItemStats(new EquipItemDisplayStat[] {
                        new EquipItemDisplayStat(data[i].characteristic0, data[i].characteristicRating0),
                        new EquipItemDisplayStat(data[i].characteristic1, data[i].characteristicRating1),
                        new EquipItemDisplayStat(data[i].characteristic2, data[i].characteristicRating2),
                        new EquipItemDisplayStat(data[i].characteristic3, data[i].characteristicRating3),
                        new EquipItemDisplayStat(data[i].characteristic4, data[i].characteristicRating4),
                        new EquipItemDisplayStat(data[i].characteristic5, data[i].characteristicRating5),
                        new EquipItemDisplayStat(data[i].characteristic6, data[i].characteristicRating6),
                        new EquipItemDisplayStat(data[i].characteristic7, data[i].characteristicRating7)});
                }
            }
            return levelStats;
        }

        /// <summary>
        /// Each bundle containing the level item is one level-up step. Its requirements give the
        /// current level and the experience needed. The entry is stored for the next level.
        /// Example: requirements level 3 and experience 1200 give entry [4] = (1200, priceId).
        /// </summary>
        private void GetLevelUpInfo()
        {
            System.Collections.Generic.Dictionary<int, LevelUpRequirementInfo> levelUpRequirements = new System.Collections.Generic.Dictionary<int, LevelUpRequirementInfo>();
            List<BundleContent> requirementBundle = GetBundleContentByItemId(Instance.LevelId);
            System.Collections.Generic.List<Common.BundleRequirement> itemRequirements = new System.Collections.Generic.List<Common.BundleRequirement>();
            // level and experience are not reset for each bundle, so a bundle missing one of these
            // requirements reuses the value from the previous bundle.
            int level = 0;
            int experince = 0;
            foreach (var curBundle in requirementBundle)
            {
                itemRequirements.Clear();
                itemRequirements = GetBundleRequirementsByBundle(curBundle.bundle);
                foreach (var curRequirement in itemRequirements)
                {
                    if (curRequirement.item == Instance.LevelId)
                    {
                        level = curRequirement.amount;
                    }
                    else if (curRequirement.item == Instance.ExperienceId)
                    {
                        experince = curRequirement.amount;
                    }
                }
                // Takes the price of the level-up bundle as its price id.
                ulong priceId = LobbyNet.instance.Items.price.First(price => price.bundle == curBundle.bundle);
                // Dictionary.Add throws if two bundles lead to the same target level.
                levelUpRequirements.Add(level + 1, new LevelUpRequirementInfo(experince, priceId));
            }
            // Two extra slots hold levels 0 and 1. The array fits only when the target levels run
            // from 2 to count + 1, for example levels 1 to 3 giving targets 2 to 4 in an array of
            // length 5.
            LevelUpRequirements = new LevelUpRequirementInfo[levelUpRequirements.Count + 2];
            // Both slots share one zero-requirement object.
            LevelUpRequirements[0] = LevelUpRequirements[1] = new LevelUpRequirementInfo(0, 0);
            foreach (var curRequirement in levelUpRequirements)
            {
                LevelUpRequirements[curRequirement.Key] = curRequirement.Value;
            }
            levelUpRequirements = null;
        }

        /// <summary>
        /// Pairs map i with required-level row i by position, so the two tables need the same
        /// order, and the second needs at least as many rows as the first.
        /// </summary>
        private void FillMapsInfo()
        {
            int count = LobbyNet.instance.Maps.map.count;
            MapsInfo = new MapInfo[count];
            for (int i = 0; i < count; ++i)
            {
                MapsInfo[i] = new MapInfo()
                {
                    name = LobbyNet.instance.Maps.map.data[i].name,
                    levelRequirement = LobbyNet.instance.Maps.mapRequiredPlayerLevel.data[i].level
                };
            }
        }
    }

}
