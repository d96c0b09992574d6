/*
 * Wires the top panel's two bank buttons to open the bank at the soft or hard currency category.
 * The buttons are found and wired in Awake; InitReferences, called from
 * MainMenuView.InitReferences, fetches the panel's controller later.
 */
using UnityEngine;
using UnityEngine.UI;
using GameClient.UI.MainMenu.Controllers;

namespace GameClient.UI.MainMenu.Views
{
    public sealed class TopPanelView : MonoBehaviour, IReferencingObject
    {
		Button GetHardCurrencyButton;
		Button GetSoftCurrencyButton;
        TopPanelController controller;

        void Awake()
		{
            BindGameObjects();
            BindInteractiveComponents();
        }

		void BindInteractiveComponents()
        {
            GetSoftCurrencyButton.onClick.AddListener(() =>
				{
					MainMenuApplication.Instance.View.BankView.Open(BankView.ProductCategory.SoftCurrency);
				}
			);

            GetHardCurrencyButton.onClick.AddListener(() =>
				{
					MainMenuApplication.Instance.View.BankView.Open(BankView.ProductCategory.HardCurrency);
				}
			);
		}

		/// <summary>
		/// Both buttons are named BankButton and are told apart by their parent panel.
		/// </summary>
		void BindGameObjects()
		{
			GetSoftCurrencyButton = transform.FindChildComponent<Button>("SoftPanel*/BankButton*");
			GetHardCurrencyButton = transform.FindChildComponent<Button>("HardPanel*/BankButton*");
		}

        public void InitReferences()
        {
            controller = MainMenuApplication.Instance.Controller.TopPanelController;
        }
    }
}
