/*
 * Builds a leased form of an equipment item from a copy of that item plus the given lease recipe
 * array, which is stored as passed.
 */
namespace GameClient.UI.MainMenu
{
    public class LeaseEquipItemInfo : EquipItemInfo
    {
        public LeaseEquipItemInfo(EquipItemInfo item, LeaseRecipe[] recipes) : base(item)
        {
            LevelRequirement = item.LevelRequirement;
            Stats = item.Stats;
            LeaseRecipes = recipes;
            LevelRequirement = item.LevelRequirement;
        }

        public LeaseRecipe[] LeaseRecipes { get; private set; }
    }
}
