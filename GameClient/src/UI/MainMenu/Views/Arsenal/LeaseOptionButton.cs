/*
 * A clickable lease option that either sends the player to the bank or requests the lease, raising
 * OnItemBought through the controller's callback.
 */
using UnityEngine;
using UnityEngine.UI;

namespace GameClient.UI.MainMenu.Views.Arsenal
{
    public class LeaseOptionButton : LeaseOption
    {
        public Button.ButtonClickedEvent OnItemBought { get; private set; }

        public LeaseOptionButton()
        {
            OnItemBought = new Button.ButtonClickedEvent();
        }

        protected override void BindGameObjects(Transform rootTransform)
        {
            base.BindGameObjects(rootTransform);
            // The click handler is bound on the instantiated root, so the whole row acts as the
            // button.
            rootTransform.GetComponent<Button>().onClick.AddListener(LeaseItem);
        }

        protected override void DownloadPrefab()
        {
            prefab = UnityEngine.Resources.Load<Transform>("Prefabs/UI/MainMenu/LeaseOptionButton");
        }

        /// <summary>
        /// If hard currency is below the recipe amount, the bank opens on hard currency and no
        /// request is made. Otherwise OnItemBought.Invoke is passed as the callback, so listeners
        /// such as the popup's Hide run when the controller calls it.
        /// </summary>
        private void LeaseItem()
        {
            if (MainMenuApplication.Instance.Model.UserInfoModel.HardCurrency < currentRecipe.CurrencyAmount)
            {
                MainMenuApplication.Instance.View.BankView.Open(BankView.ProductCategory.HardCurrency);
            }
            else
            {
                MainMenuApplication.Instance.Controller.ArsenalController.RequestLease(currentRecipe, OnItemBought.Invoke);
            }
        }
    }
}
