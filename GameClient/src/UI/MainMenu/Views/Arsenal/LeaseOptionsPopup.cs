/*
 * A popup that lists one LeaseOptionButton per lease recipe of a LeaseEquipItemInfo. Show
 * instantiates the prefab under the main menu application's transform and binds both the backdrop
 * and the close button to Hide. SetItem stores the item and rebuilds the option buttons inside the
 * "Bg*" grid. Buying through any option also hides the popup.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace GameClient.UI.MainMenu.Views.Arsenal
{
    public sealed class LeaseOptionsPopup
    {
        private GameObject prefab;

        private Transform transform;
        private Transform gridTransform;

        private LeaseEquipItemInfo currentItem;

        private List<LeaseOptionButton> optionsButtons = new List<LeaseOptionButton>();

        public LeaseOptionsPopup()
        {
            prefab = UnityEngine.Resources.Load<GameObject>("Prefabs/UI/MainMenu/LeaseOptionsPopup");
        }

        public void SetItem(LeaseEquipItemInfo item)
        {
            currentItem = item;
            ApplyItem();
        }

        /// <summary>
        /// Does nothing while the popup is already open, so repeated calls don't create a second
        /// copy.
        /// </summary>
        public void Show()
        {
            if (transform != null)
            {
                return;
            }

            var go = MonoBehaviour.Instantiate(prefab);
            BindGameObjects(go.transform);
            transform.SetParent(MainMenuApplication.Instance.transform, false);

            ApplyItem();
        }

        /// <summary>
        /// The option buttons are children of the grid inside the root, so destroying the root
        /// removes them; the list only needs to be emptied.
        /// </summary>
        public void Hide()
        {
            if (transform == null)
            {
                return;
            }

            optionsButtons.Clear();

            Object.Destroy(transform.gameObject);
        }

        private void BindGameObjects(Transform rootTransform)
        {
            transform = rootTransform;
            gridTransform = rootTransform.Find("Bg*");

            rootTransform.GetComponent<Button>().onClick.AddListener(Hide);
            rootTransform.FindChildComponent<Button>("Bg*/CloseButton*").onClick.AddListener(Hide);
        }

        /// <summary>
        /// Reuses, trims or grows the button list. With 2 buttons and 3 recipes, two are reused and
        /// a third is created. With 4 buttons and 1 recipe, the first is reused and the while loop
        /// removes index 1 three times. Without an item, nothing changes.
        /// </summary>
        private void ApplyItem()
        {
            if (currentItem == null)
            {
                return;
            }

            var i = 0;

            for (i = 0; (i < currentItem.LeaseRecipes.Length) && (i < optionsButtons.Count); ++i)
            {
                optionsButtons[i].SetRecipe(currentItem.LeaseRecipes[i]);
            }

            while (i < optionsButtons.Count)
            {
                optionsButtons[i].Destroy();
                optionsButtons.RemoveAt(i);
            }

            for (; i < currentItem.LeaseRecipes.Length; ++i)
            {
                CreateLeaseOptionButton(currentItem.LeaseRecipes[i]);
            }
        }

        /// <summary>
        /// Instantiate must precede SetParent and SetRecipe so the option has a transform to move
        /// and fill.
        /// </summary>
        private void CreateLeaseOptionButton(LeaseRecipe recipe)
        {
            var option = new LeaseOptionButton();
            option.Instantiate();
            option.SetParent(gridTransform);
            option.SetRecipe(recipe);

            option.OnItemBought.AddListener(Hide);

            optionsButtons.Add(option);
        }
    }
}
