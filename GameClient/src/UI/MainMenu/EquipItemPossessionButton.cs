/*
 * Menu button for an owned equipment item. On Awake it finds its child components by the patterns
 * "equippedImg*" and "name*", which replaces any value set in the Inspector.
 */
using UnityEngine;
using UnityEngine.UI;

namespace GameClient.UI.MainMenu
{
    public class EquipItemPossessionButton : MonoBehaviour
    {
        [HideInInspector] public EquipItemPossession ItemPossession;
        [HideInInspector] public Text ItemAliasLabel;
        public Image EquippedImg;

        void Awake()
        {
            EquippedImg = transform.FindChildComponent<Image>("equippedImg*");
            ItemAliasLabel = transform.FindChildComponent<Text>("name*");
        }

    }
}
