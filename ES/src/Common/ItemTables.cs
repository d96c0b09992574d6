/*
 * Groups the item-related tables, covering items, bundles, prices, store products, categories,
 * equipment kinds, leagues, achievements and subscriptions, into one TableSet. The class only
 * declares public Table fields, one per row type, and adds no methods of its own.
 */
using System.Dynamic;
using System.ComponentModel;

using ES;
using Common;

namespace Common {
/// <summary>
/// Passes itself as the type argument of TableSet; ColumnPatcher holds an instance of it in its
/// items field.
/// </summary>
public class ItemTables : TableSet<ItemTables> {
	public Table<Item> item;
	public Table<Bundle> bundle;
	public Table<BundleContent> bundleContent;
	public Table<BundleRatingContent> bundleRatingContent;
	public Table<BundleUnit> bundleUnit;
	public Table<BundleUnitContent> bundleUnitContent;
	public Table<BundleItemPool> bundleItemPool;
	public Table<BundleItemLevelPool> bundleItemLevelPool;
	public Table<BundleGuaranteedItemLevel> bundleGuaranteedItemLevel;
	public Table<BundleItemPoolAmount> bundleItemPoolAmount;
	public Table<BundleUpgrade> bundleUpgrade;
	public Table<BundleRequirement> bundleRequirement;
	public Table<BundleRequirementUpgrade> bundleRequirementUpgrade;
	public Table<EquipRequirement> equipRequirement;
	public Table<Price> price;
	public Table<PriceContent> priceContent;
	public Table<ProductVk> productVk;
	public Table<ProductGoogle> productGoogle;
	public Table<Category> category;
	public Table<CategoryMembership> categoryMembership;
	public Table<BundleCategory> bundleCategory;
	public Table<BundleCategoryMembership> bundleCategoryMembership;
	public Table<Clothes> clothes;
	public Table<Upgrade> upgrade;
	public Table<Mine> mine;
	public Table<Beacon> beacon;
	public Table<Grenade> grenade;
	public Table<Extract> extract;
	public Table<Extractor> extractor;
	public Table<Weapon> weapon;
	public Table<ItemDisplayStats> itemDisplayStats;
	public Table<WeaponModifier> weaponModifier;
	public Table<WeaponModifierFit> weaponModifierFit;
	public Table<DefaultItemSet> defaultItemSet;
	public Table<League> league;
	public Table<LeagueAward> leagueAward;
	public Table<Achievement> achievement;
	public Table<AchievementAward> achievementAward;
	public Table<RepairItem> repairItem;
	public Table<KillReward> killReward;
	public Table<SubscriptionStatus> subscriptionStatus;
	public Table<SubscriptionStatusAwardMultiplier> subscriptionStatusAwardMultiplier;
	public Table<BundleAward> bundleAward;
	public Table<BundleSubscriptionStatusContent> bundleSubscriptionStatusContent;
}}
