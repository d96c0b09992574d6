/*
 * Shows the craft cost of an item the player does not own, together with a buy button; the cost
 * and the button are shown or hidden together through concealers. When clicked, the button checks
 * the player's soft currency against the recipe cost. It then either opens the bank or asks the
 * arsenal controller to buy the item that was last passed to Show.
 */
using UnityEngine;
using UnityEngine.UI;

namespace GameClient.UI.MainMenu.Views.Arsenal
{
    public class CraftRecipeView : IRecipeView
    {
        protected Text costText;

        protected IObjectConcealer costObjectConcealer;
        protected IObjectConcealer buyButtonConcealer;

        private EquipItemInfo currentItem;
        
        public CraftRecipeView(Transform rootTransform)
        {
            BindGameObjects(rootTransform);
            InitButton(rootTransform.FindChildComponent<Button>("Button"));
        }

        public virtual void Show(EquipItemInfo item)
        {
            // A null item hides the cost and the button, instead of leaving the values from an
            // earlier item on screen.
            if (item == null)
            {
                ClientMonitor.logger.Warning(Common.Debug.LogTag.UI, "Item == null, so the recipe will be hidden");
                Hide();
                return;
            }

            currentItem = item;
            SetCostLabel();
            Show();
        }

        public virtual void Show(EquipItemPossession item)
        {
            // The possession is cast to EquipItemInfo, so it goes through the same null check and
            // cost path.
            Show((EquipItemInfo)item);
        }

        public virtual void Hide()
        {
            costObjectConcealer.Hide();
            buyButtonConcealer.Hide();
        }

        protected virtual void Show()
        {
            costObjectConcealer.Show();
            buyButtonConcealer.Show();
        }

        protected virtual void SetCostLabel()
        {
            costText.text = currentItem.CraftRecipe.SoftCurrency.ToString();
        }

        protected virtual void InitButton(Button button)
        {
            // The lambda reads currentItem when the button is clicked, not when the listener is
            // registered, so it acts on the item from the latest Show.
            button.onClick.AddListener(
                () =>
                {
                    // The test is strictly less than. With 90 coins and a cost of 100, the bank
                    // opens on its soft currency page; with exactly 100 coins, the purchase
                    // request is sent.
                    if (MainMenuApplication.Instance.Model.UserInfoModel.SoftCurrency <
                        currentItem.CraftRecipe.SoftCurrency)
                    {
                        MainMenuApplication.Instance.View.BankView.Open(BankView.ProductCategory.SoftCurrency);
                        return;
                    }

                    var controller = MainMenuApplication.Instance.Controller.ArsenalController;
                    controller.RequestPurchaise(currentItem);
                }
            );
        }

        protected virtual void BindGameObjects(Transform rootTransform)
        {
            costText = rootTransform.FindChildComponent<Text>("CostObject/CostText");
            costObjectConcealer = new SimpleObjectConcealer(rootTransform.Find("CostObject").gameObject);
            buyButtonConcealer = new SimpleObjectConcealer(rootTransform.Find("Button").gameObject);
        }
    }
}
