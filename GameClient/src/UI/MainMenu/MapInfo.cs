/*
 * Map entry pairing a name with the player level it requires.
 */
namespace GameClient.UI.MainMenu
{
    public struct MapInfo
    {
        public string name;
        public int levelRequirement;
    }
}
