/*
 * Shared main menu helpers. The constructor loads category icon sprites into a cache, two
 * coroutines fade a CanvasGroup in or out, and several dialogs are shown through the messages
 * panel for lease expiry, quitting, repairing and buying. The repair and buy buttons play a sound,
 * open the bank when soft currency is short or call the arsenal controller otherwise, and then
 * hide the message. The quit dialog is a toggle kept in isQuitQuestion, so opening and closing it
 * must both go through SwitchQuitQuestion.
 */
using System.Collections;
using System.Collections.Generic;
using GameClient.Audio;
using UnityEngine;
using UnityEngine.UI;
using GameClient.UI.MainMenu.Views;


namespace GameClient.UI.MainMenu
{
	public class CommonFunctions
	{
		/// <summary>
		/// True while the quit question is shown; each SwitchQuitQuestion call flips it.
		/// </summary>
		private bool isQuitQuestion;		

		private const string CATEGORIES_IMAGES_SPRITES_PATH = "Sprites/UI/CategoriesIcons";

		/// <summary>
		/// The cache is keyed by sprite asset name, and lookups use the category name plus "Active"
		/// or "NotActive", so the sprites must be named that way.
		/// </summary>
		private Dictionary<string, Sprite> categoriesImages = new Dictionary<string, Sprite>();

		public CommonFunctions()
		{
			DownloadCategoriesIcons();
		}

		public Sprite GetItemCategoryImage(ItemCategory category, bool isActive)
		{
			Sprite res;
			// For example, an inactive category named X is looked up as "XNotActive".
			string key = isActive ? category.ToString() + "Active" : category.ToString() + "NotActive";

			// On a miss, res stays null, so the caller gets null after the warning.
			if(!categoriesImages.TryGetValue(key, out res))
			{
				Debug.LogWarning("Categories images does not contains '" + category.ToString() + "' sprite");
			}

			return res;
		}

		public IEnumerator ShowCanvasGroup(CanvasGroup group, float transitionTime)
		{
			float delta = 0.0f;
			// Speed is the alpha per second needed to reach 1 from the current alpha. For example,
			// alpha 0.4 over 0.5 s gives 1.2 per second. A zero transitionTime gives an infinite
			// or NaN speed, which fails the loop test and jumps straight to full alpha.
			float speed = ((1 - group.alpha) / transitionTime);

			// The loop stops before the step that would reach or pass 1, and the line after it
			// sets alpha to exactly 1.
			while ((group.alpha + (delta = Time.deltaTime * speed)) < 1.0f)
			{
				group.alpha += delta;
				yield return null;
			}

			group.alpha = 1.0f;
			// Input is enabled only after the fade has finished.
			group.interactable = true;
			group.blocksRaycasts = true;
		}

		public IEnumerator HideCanvasGroup(CanvasGroup group, float transitionTime)
		{
			float delta = 0.0f;
			// Input is disabled before fading starts, so no clicks land while the group fades out.
			group.interactable = false;
			group.blocksRaycasts = false;
			float speed = group.alpha / transitionTime;

			// As with showing, the last partial step is skipped and alpha is set to exactly 0.
			while ((group.alpha - (delta = Time.deltaTime * speed)) > 0.0f)
			{
				group.alpha -= delta;
				
				yield return null;
			}

			group.alpha = 0.0f;
		}

		public void ShowMessageAboutLeaseOver()
		{
			var leaseOverHeader = LocalizationManager.instance.GetLocalizedValue("MessageLeaseOverHeader");
			var leaseOverText = LocalizationManager.instance.GetLocalizedValue("MessageLeaseOverText");
			MainMenuApplication.Instance.View.MessagesPanelView.ShowMessage(leaseOverHeader, leaseOverText);
		}

		public void SwitchQuitQuestion()
		{
			// The flag is flipped first, so the Back action, which calls this method again, takes
			// the hide branch.
			isQuitQuestion = !isQuitQuestion;

			if (isQuitQuestion)
			{
				var view = MainMenuApplication.Instance.View.MessagesPanelView;

				var header = LocalizationManager.instance.GetLocalizedValue("ApplicationQuitQuestionHeader");
				var text = LocalizationManager.instance.GetLocalizedValue("ApplicationQuitQuestionText");

				// Yes quits the application directly, without playing a sound or hiding the panel.
				var yes = new MessagesPanelView.ButtonParams
				{
					text = LocalizationManager.instance.GetLocalizedValue("Yes"),
					action = Application.Quit
				};
				var back = new MessagesPanelView.ButtonParams
				{
				    text = LocalizationManager.instance.GetLocalizedValue("Back"),
				    action = () =>
				    {
						AudioManager.PlayUISound(MainMenuSoundNames.GetSoundName(
							MainMenuSoundNames.SoundType.buttonClick));
						SwitchQuitQuestion();
					}
				};

				view.ShowMessage(header, text, yes, back);
			}
			else
			{
				MainMenuApplication.Instance.View.MessagesPanelView.HideMessage();
			}
		}

		public void OfferToRepairItem(EquipItemPossession item)
		{
			// The cost grows with missing health. For example, health 70 and RepairCost 5 give
			// (100 - 70) * 5 = 150.
			var repairCost = (100 - item.Health) * item.RepairCost;

			MessagesPanelView.ButtonParams yes = new MessagesPanelView.ButtonParams()
			{
				text = LocalizationManager.instance.GetLocalizedValue("Yes"),
				action = () =>
				{
					// The balance is checked when the button is pressed, against the cost captured
					// when the offer was made.
					if (MainMenuApplication.Instance.Model.UserInfoModel.SoftCurrency < repairCost)
					{
						AudioManager.PlayUISound(MainMenuSoundNames.GetSoundName(
							MainMenuSoundNames.SoundType.buttonClick));
						MainMenuApplication.Instance.View.BankView.Open(BankView.ProductCategory.SoftCurrency);
					}
					else
					{
						AudioManager.PlayUISound(MainMenuSoundNames.GetSoundName(
							MainMenuSoundNames.SoundType.buttonClick));
						MainMenuApplication.Instance.Controller.ArsenalController.RequestRepair(item);
					}

					// The message is hidden in both branches, including after the bank has been
					// opened.
					MainMenuApplication.Instance.View.MessagesPanelView.HideMessage();
				}
			};

			MessagesPanelView.ButtonParams no = new MessagesPanelView.ButtonParams()
			{
				text = LocalizationManager.instance.GetLocalizedValue("No"),
				action = () =>
				{
					AudioManager.PlayUISound(MainMenuSoundNames.GetSoundName(
						MainMenuSoundNames.SoundType.buttonClick));
					MainMenuApplication.Instance.View.MessagesPanelView.HideMessage();
				}
			};

			// The localized item name and the cost are passed as format arguments 0 and 1 of the
			// localized offer text.
			MainMenuApplication.Instance.View.MessagesPanelView.ShowMessage(
				LocalizationManager.instance.GetLocalizedValue("RepairOfferHeader"),
				string.Format(LocalizationManager.instance.GetLocalizedValue("RepairOfferText"),
					LocalizationManager.instance.GetLocalizedValue(item.Name),
					repairCost),
				yes, no);
		}

		public void OfferToBuyItem(EquipItemPossession item)
		{
			MessagesPanelView.ButtonParams yes = new MessagesPanelView.ButtonParams()
			{
				text = LocalizationManager.instance.GetLocalizedValue("Yes"),
				action = () =>
				{
					// The balance is compared with the recipe's soft-currency price at the time of
					// the press.
					if (MainMenuApplication.Instance.Model.UserInfoModel.SoftCurrency <
						item.CraftRecipe.SoftCurrency)
					{
						AudioManager.PlayUISound(MainMenuSoundNames.GetSoundName(
							MainMenuSoundNames.SoundType.buttonClick));
						MainMenuApplication.Instance.View.BankView.Open(BankView.ProductCategory.SoftCurrency);
					}
					else
					{
						// A successful purchase plays the buy sound instead of the click sound.
						AudioManager.PlayUISound(MainMenuSoundNames.GetSoundName(
							MainMenuSoundNames.SoundType.buy));
						MainMenuApplication.Instance.Controller.ArsenalController.RequestPurchaise(item);
					}

					MainMenuApplication.Instance.View.MessagesPanelView.HideMessage();
				}
			};

			MessagesPanelView.ButtonParams no = new MessagesPanelView.ButtonParams()
			{
				text = LocalizationManager.instance.GetLocalizedValue("No"),
				action = () =>
				{
					AudioManager.PlayUISound(MainMenuSoundNames.GetSoundName(
						MainMenuSoundNames.SoundType.buttonClick));
					MainMenuApplication.Instance.View.MessagesPanelView.HideMessage();
				}
			};

			MainMenuApplication.Instance.View.MessagesPanelView.ShowMessage(
				LocalizationManager.instance.GetLocalizedValue("BuyOfferHeader"),
				string.Format(LocalizationManager.instance.GetLocalizedValue("BuyOfferText"),
					LocalizationManager.instance.GetLocalizedValue(item.Name),
					item.CraftRecipe.SoftCurrency),
				yes, no);
		}

		private void DownloadCategoriesIcons()
		{
			// This loads every sprite under the path; sprites that share a name overwrite one
			// another in the cache.
			var icons = UnityEngine.Resources.LoadAll<Sprite>(CATEGORIES_IMAGES_SPRITES_PATH);

			for (int i = 0; i < icons.Length; i++)
			{
				categoriesImages[icons[i].name] = icons[i];
			}
		}
	}
}
