/*
 * Rarity tiers numbered from none (0, the default) up to legendary (5).
 */
namespace GameClient.UI.MainMenu
{
    public enum ItemRarity
    {
        none,
        normal,
        good,
        rare,
        epic,
        legendary
    }
}
