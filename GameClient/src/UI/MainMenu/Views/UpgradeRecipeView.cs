/*
 * Lists the materials an item upgrade needs, using pooled buttons placed in a grid, and shows each
 * one as held/required. ShowRecipe looks up held amounts in the store model and records each
 * shortfall keyed by its price. When nothing is short, the upgrade button calls the upgrade
 * controller. Otherwise a buy-materials button opens a confirmation showing the total
 * hard-currency cost; confirming sends the shortfalls to the buy-and-upgrade controller call.
 * Awake must bind objects before building the pool, because the pool's template and extra buttons
 * come from the pool transform's children.
 */
namespace GameClient.UI.MainMenu.Views {
	using UnityEngine;
	using UnityEngine.UI;
	using System;
	using System.Collections.Generic;
	using Common.Debug;
	using GameClient.Audio;
	
	public sealed class UpgradeRecipeView : MonoBehaviour {
		private Text upgradeButtonLabel;
		private Button upgradeButton;
		private Button buyMaterialsButton;
		private Transform recipeGridTransform;
		private string buyMaterialsHeaderLocalized;
		private string buyMaterialsTextLocalized;
		private Text header;
		
		private Transform prefabsPoolTransform;
		private PrefabButtonsManager<MaterialButtonObject> prefabsManager;


		private string buyLocalizedStr;
		private string upgradeLocalizedStr;
		private string createLocalizedStr;
		private string buyAdditionalLocalizedStr;
		private string backLocalizedStr;
		
		/// <summary>
		/// Every call first returns all previous buttons to the pool and replaces the button
		/// listeners, so the view can be refilled for another possession.
		/// </summary>
		public void ShowRecipe(EquipItemPossession possession, Action<CraftMaterial> onMaterialClick = null, Action onUpgradeCompleted = null) {
			this.prefabsManager.HideAll();
			// The header is hidden for level-0 possessions.
			this.header.enabled = possession.Level != 0;
			
			if (!this.gameObject.activeSelf) {
				this.gameObject.SetActive(true);
			}

			// Maps each missing material's price to its shortfall count. Two short materials whose
			// prices compare equal would make Add throw.
			var prices = new Dictionary<CraftMaterial.Cost, int>(); // CraftMaterial.Cost, Amount
			List<MaterialPossession> matPosList = MainMenuApplication.Instance.Model.ArsenalPanelModel.StorePanelModel.MaterialPossessions;
			int overAllHardPrice = 0;
			bool materialEnough = true;
			
			if (possession.Recipe.MaterialRequirements == null) {
				ClientMonitor.instance.Log.Error(LogTag.Items, "recipe.MaterialRequirements == null");
			} else {
				foreach (var recipeMaterial in possession.Recipe.MaterialRequirements) {					
					// Find returns null for a material the player doesn't hold, so
					// possessionAmount stays 0.
					var recipeMatPos = matPosList.Find(matPos => { return matPos.Id == recipeMaterial.Id; });
					int possessionAmount = 0;
					
					var buttonObj = this.prefabsManager.Take();
					buttonObj.SetParentObject(this.recipeGridTransform);

					if (onMaterialClick != null) {
						// The foreach variable is captured fresh for each iteration, so each
						// button reports its own material.
						buttonObj.SetOnClickCallback(() => { onMaterialClick((CraftMaterial)recipeMaterial); });
					}

					buttonObj.DownloadIcon(recipeMaterial);
					
					if (recipeMatPos != null) {
						possessionAmount = recipeMatPos.Amount;
					}
					
					buttonObj.SetCounterLabel(possessionAmount, recipeMaterial.Amount);
					
					// For example, 5 required and 2 held gives diff 3; at 10 hard currency each,
					// this adds 3 to prices and 30 to the total.
					int diff = recipeMaterial.Amount - possessionAmount;
					if (diff > 0) {
						prices.Add(recipeMaterial.Price, diff);
						materialEnough = false;
						overAllHardPrice += recipeMaterial.Price.HardCurrency * diff;
					}
				}
			}
			
			// Clearing first keeps repeated ShowRecipe calls from stacking handlers that refer to
			// earlier possessions.
			this.upgradeButton.onClick.RemoveAllListeners();
			this.buyMaterialsButton.gameObject.SetActive(!materialEnough);
			this.upgradeButton.interactable = materialEnough;

			if (materialEnough) {
				this.upgradeButton.onClick.AddListener(() => {
					AudioManager.PlayUISound(MainMenuSoundNames.GetSoundName(MainMenuSoundNames.SoundType.buy));
					MainMenuApplication.Instance.Controller.ArsenalController.UpgradePanelController.OnUpgradeButtonClick(possession, onUpgradeCompleted);
				});
			} else {
				this.buyMaterialsButton.onClick.RemoveAllListeners();
				this.buyMaterialsButton.onClick.AddListener(() => {
					AudioManager.PlayUISound(MainMenuSoundNames.GetSoundName(MainMenuSoundNames.SoundType.buttonClick));
					this.ShowBuyMaterialsQuestion(possession, prices, onUpgradeCompleted);
				});
			}
		}
		
		/// <summary>
		/// Returns null, or ignores a set, before Awake has bound the label.
		/// </summary>
		public string BuyButtonText {
			get { 
				if (this.upgradeButtonLabel == null) {
					return null;
				}
				
				return this.upgradeButtonLabel.text;
			}
			set { 
				if (this.upgradeButtonLabel == null) {
					Debug.LogWarning("upgradeButtonLabel is not initialized");
					return;
				}
				
				this.upgradeButtonLabel.text = value;
			}
		}

		private void ShowBuyMaterialsQuestion(EquipItemPossession item, Dictionary<CraftMaterial.Cost, int> pricesAmount, Action onUpgradeCompleted) {
			string itemName = LocalizationManager.instance.GetLocalizedValue(item.Name);
			int overAllHardPrice = 0;
			// The total is rebuilt from the shortfall map: the sum of hard price times missing
			// count, e.g. 10×3 + 4×2 = 38.
			foreach (var priceAm in pricesAmount) {
				overAllHardPrice += priceAm.Key.HardCurrency * priceAm.Value;
			}
			
			var okBtnParams = new MessagesPanelView.ButtonParams() {
				text = this.buyAdditionalLocalizedStr,
				action = () => {
					// The callback given here plays the buy sound and forwards to
					// onUpgradeCompleted.
					MainMenuApplication.Instance.Controller.ArsenalController.UpgradePanelController.OnBuyAndUpgradeButtonClick(item, pricesAmount, () => {
						AudioManager.PlayUISound(MainMenuSoundNames.GetSoundName(MainMenuSoundNames.SoundType.buy));
						// Skipped if ShowRecipe was called without onUpgradeCompleted.
						if (onUpgradeCompleted != null) {
							onUpgradeCompleted();
						}
					});
					
					// The message is hidden right after the request is issued, without waiting for
					// the callback.
					MainMenuApplication.Instance.View.MessagesPanelView.HideMessage();
				}
			};
			
			var cancelBtnParams = new MessagesPanelView.ButtonParams() {
				text = this.backLocalizedStr,
				action = () => {
					AudioManager.PlayUISound(MainMenuSoundNames.GetSoundName(MainMenuSoundNames.SoundType.buttonClick));
					MainMenuApplication.Instance.View.MessagesPanelView.HideMessage();
				}
			};
			
			// The total is passed as the first format argument of the localized question text.
			MainMenuApplication.Instance.View.MessagesPanelView.ShowMessage(this.buyMaterialsHeaderLocalized, 
				                                                        string.Format(this.buyMaterialsTextLocalized, overAllHardPrice.ToString()),
				                                                        okBtnParams, cancelBtnParams);
		}
		
		public void DisableRecipe(bool buttonVisibility) {
			this.prefabsManager.HideAll();
			
			if (this.gameObject.activeSelf) {
				this.gameObject.SetActive(false);
			}
		}
		
		private void Awake() {
			this.BindGameObjects();
			this.InitPrefabsManager();
			this.FillPrefabsManager();
			
			this.GetLocalizedStrings();
		}
		
		private void BindGameObjects() {
			this.upgradeButton = this.transform.FindChildComponent<Button>("UpgradeButton*");
			this.recipeGridTransform = this.transform.Find("RecipeGrid*");
			this.prefabsPoolTransform = this.transform.Find("PrefabsPool*");
			this.header = this.transform.FindChildComponent<Text>("Header*");
			this.buyMaterialsButton = this.transform.FindChildComponent<Button>("BuyMaterialsButton");
			this.upgradeButtonLabel = this.transform.FindChildComponent<Text>("UpgradeButton*/Text*");
		}
		
		/// <summary>
		/// Wraps one pooled button instance, holding its icon, counter label and pointer handler.
		/// </summary>
		private sealed class MaterialButtonObject : IPrefabButton {
			public MaterialButtonObject(Transform bTransform) {
				this.Transform = bTransform;
				this.pointerHandler = bTransform.GetComponent<SelectableItemHandler>();
				this.icon = bTransform.FindChildComponent<DownloadableIcon>("ImageFill*/Image*");
				this.amountLabel = bTransform.FindChildComponent<Text>("CounterBg*/CounterText*");
			}
			
			private DownloadableIcon icon;
			private Text amountLabel;
			private SelectableItemHandler pointerHandler;
			private Color isEnoughtResourcesColor = Color.green;
			private Color isInsufficientlyResourcesColor = Color.red;
			public Transform Transform { get; private set; }
			
			public void SetCounterLabel(int possessionAmount, int possessionRequirement) {
				// A count below the requirement is red and anything else green; e.g. "2/5" is red
				// and "5/5" is green.
				this.amountLabel.color = possessionAmount < possessionRequirement ? isInsufficientlyResourcesColor : isEnoughtResourcesColor;
				this.amountLabel.text = string.Format("{0}/{1}", possessionAmount, possessionRequirement);
			}
			
			public void DownloadIcon(BaseItemInfo item) {
				this.icon.DownloadIcon(item);
			}

			public void SetParentObject(Transform parent) {
				this.Transform.SetParent(parent, false);
			}
			
			public void SetOnClickCallback(Action callback) {
				this.pointerHandler.OnPointerDownCallback = callback;
			}
			
			/// <summary>
			/// Clearing the callback means a reused button carries no handler from an earlier
			/// recipe, since ShowRecipe sets one only when onMaterialClick is given.
			/// </summary>
			public void OnPrefabHide() {
				this.pointerHandler.OnPointerDownCallback = null;
			}
		}
		
		private void GetLocalizedStrings () {
			this.buyLocalizedStr = LocalizationManager.instance.GetLocalizedValue ("Buy");
			this.upgradeLocalizedStr = LocalizationManager.instance.GetLocalizedValue ("Upgrade");
			this.createLocalizedStr = LocalizationManager.instance.GetLocalizedValue ("ToCreate");
			this.buyMaterialsTextLocalized = LocalizationManager.instance.GetLocalizedValue("BuyMaterialsQuestionText");
			this.buyMaterialsHeaderLocalized = LocalizationManager.instance.GetLocalizedValue("BuyMaterialsQuestionHeader");
			this.buyAdditionalLocalizedStr = LocalizationManager.instance.GetLocalizedValue("BuyMaterials");
			backLocalizedStr = LocalizationManager.instance.GetLocalizedValue("Back");
		}
		
		private void InitPrefabsManager() {
			// Child 0 serves as the template; the manager's constructor clones it whenever it
			// needs a new button.
			var prefab = this.prefabsPoolTransform.GetChild(0);
			Func<MaterialButtonObject> prefabConstructor = () => {
				var prefabInstance = Instantiate(prefab);
				return new MaterialButtonObject(prefabInstance.transform);
			};
			
			this.prefabsManager = new PrefabButtonsManager<MaterialButtonObject>(this.prefabsPoolTransform, prefabConstructor);
		}
		
		private void FillPrefabsManager() {
			// Starts at 1 so the template itself is never placed in the pool.
			for (var i = 1; i < this.prefabsPoolTransform.childCount; ++i) {
				this.prefabsManager.AddItemIntoPool(new MaterialButtonObject(this.prefabsPoolTransform.GetChild(i)));
			}
		}
	}
}
