/*
 * Builds and runs the main menu bank window: a prefab instance with three category bookmarks, a
 * scrollable list of products and one shared buy button. Show creates the prefab when it is
 * needed, binds the bookmarks and a nested ContentManager, and tells the mediator the window
 * became active. Hide destroys it, runs a one-shot close callback and reports the window inactive.
 * Selecting a bookmark refills the list from BankPanelModel, and selecting a product points the
 * buy button at the matching BankController call. A category chosen while the window does not
 * exist is kept and applied on the next Show.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.UI;
using GameClient.Audio;
using GameClient.UI.MainMenu.Models;
using GameClient.UI.MainMenu.Controllers;
using GameClient.Resources;
using Common.Debug;
using System;
using System.Text;

namespace GameClient.UI.MainMenu.Views
{
  public sealed class BankView : HierarchicalObject, IObjectConcealer, IColleague<MainMenuInfo>
  {
    /// <summary>
    /// Keys of the bookmark dictionary. Each name plus "DescriptionBank" is the localization key of
    /// that tab's description text.
    /// </summary>
    public enum ProductCategory
    {
      HardCurrency,
      SoftCurrency,
      Premium
    }

    /// <summary>
    /// Channel for activity notifications; when it is null, SendActivityChanged does nothing.
    /// </summary>
    private IMediator<MainMenuInfo> mediator;
    private Transform prefab;
    /// <summary>
    /// Message object reused for every activity notification; its activityInfo is overwritten on
    /// each send.
    /// </summary>
    private MainMenuInfo info;
    /// <summary>
    /// Filled by BindGameObjects when the window is first created and kept afterwards. It stays
    /// empty until then, which OnUserInfoRefresh checks.
    /// </summary>
    private Dictionary<ProductCategory, BookmarkView> bookmarks = new Dictionary<ProductCategory, BookmarkView>();
    private ContentManager contentManager;
    private Button buyButton;
    /// <summary>
    /// Tab to turn on at the next Show. It defaults to HardCurrency, the first enum value.
    /// </summary>
    private ProductCategory category;
    /// <summary>
    /// One-shot callback run by the next Hide and then cleared.
    /// </summary>
    private Action onWindowClose;

    public BankView(IMediator<MainMenuInfo> mediator)
    {
      this.mediator = mediator;
      prefab = UnityEngine.Resources.Load<Transform>("Prefabs/UI/MainMenu/BankView");
    }

    /// <summary>
    /// A null transform means the prefab is not instantiated; Hide and SetCategory use the same
    /// test.
    /// </summary>
    public bool IsVisible
    {
      get
      {
        return transform != null;
      }
    }

    /// <summary>
    /// Mediator entry point. The battle button always closes the bank; otherwise the activity info
    /// is passed on to ProcessActivityInfo.
    /// </summary>
    public void Notify(MainMenuInfo info)
    {
      if(info.toBattleButtonClicked)
      {
        Hide();
        return;
      }
      ProcessActivityInfo(info.activityInfo);
    }

    /// <summary>
    /// While the window does not exist, only the category is stored for the next Show. Once it
    /// exists, the tab is switched at once through Open.
    /// </summary>
    public void SetCategory(ProductCategory category)
    {
      if(transform == null)
      {
        this.category = category;
        return;
      }
      Open(category);
    }

    /// <summary>
    /// Instantiation and the activity message happen only when the window is hidden. Repeat calls
    /// just switch the bookmark, relying on the listeners bound in BindInteractiveElements to
    /// refill the list and description.
    /// </summary>
    public void Show()
    {
      if(transform == null)
      {
        Instantiate();
        SendActivityChanged(true);
      }
      // Needs bookmarks to hold every category, which Instantiate ensures before this line runs.
      bookmarks[category].IsOn = true;
    }

    public void Open(ProductCategory category)
    {
      this.category = category;
      Show();
    }

    /// <summary>
    /// The callback is stored after Open, so it replaces any earlier one and fires only on the
    /// following Hide.
    /// </summary>
    public void Open(ProductCategory category, Action onWindowClose)
    {
      this.Open(category);
      this.onWindowClose = onWindowClose;
    }

    /// <summary>
    /// When the window is already hidden, this returns early without running the callback or
    /// notifying the mediator.
    /// </summary>
    public void Hide()
    {
      if(transform == null)
        return;
      Destroy(0.0f);
      // Cleared after it runs so that a later Hide does not call it twice.
      if(onWindowClose != null)
      {
        onWindowClose.Invoke();
        onWindowClose = null;
      }
      SendActivityChanged(false);
    }

    /// <summary>
    /// Called after a premium activation succeeds. It unlocks the view and shows a message whose
    /// single OK button plays a click and hides the message. It then refills the premium list with
    /// the activated product selected. It uses contentManager, so the window must have been created
    /// at least once.
    /// </summary>
    public void ShowPremiumActivated(PremiumProductPriceInfo productInfo)
    {
      BankPanelModel bankModel = MainMenuApplication.Instance.Model.BankPanelModel;
      MessagesPanelView messages = MainMenuApplication.Instance.View.MessagesPanelView;
      MainMenuApplication.Instance.View.LockView.Disable();
      string header = LocalizationManager.instance.GetLocalizedValue("PremiumActivatedHeader");
      string mess = LocalizationManager.instance.GetLocalizedValue("PremiumActivatedText");
      MessagesPanelView.ButtonParams okButtonParams = new MessagesPanelView.ButtonParams()
      {
        text = LocalizationManager.instance.GetLocalizedValue("Great"),
        action = () =>
        {
          AudioManager.PlayUISound(MainMenuSoundNames.GetSoundName(MainMenuSoundNames.SoundType.buttonClick));
          messages.HideMessage();
        }
      };
      messages.ShowMessage(header, mess, okButtonParams);
      contentManager.FillProductsInfo(bankModel.PremiumProductPriceInfo, productInfo);
    }

    /// <summary>
    /// Logs the failing price id, unlocks the view and shows the general error message without
    /// extra buttons.
    /// </summary>
    public void ShowPremiumActivationFailed(ulong priceId)
    {
      ClientMonitor.logger.Error(LogTag.UnityView, "Premium activation failed, priceId = " + priceId.ToString());
      MainMenuApplication.Instance.View.LockView.Disable();
      string header = LocalizationManager.instance.GetLocalizedValue("ErrorMessageGeneralHeader");
      string mess = LocalizationManager.instance.GetLocalizedValue("ErrorMessageGeneralText");
      MainMenuApplication.Instance.View.MessagesPanelView.ShowMessage(header, mess);
    }

    /// <summary>
    /// Does nothing until the bookmarks exist; when the premium tab is on, its IsOn is assigned
    /// true again.
    /// </summary>
    public void OnUserInfoRefresh()
    {
      if(bookmarks.Count > 0)
      {
        if(bookmarks[ProductCategory.Premium].IsOn)
          bookmarks[ProductCategory.Premium].IsOn = true;
      }
    }

    /// <summary>
    /// Order matters: BindGameObjects creates contentManager and the bookmarks that
    /// BindInteractiveElements then attaches listeners to.
    /// </summary>
    private void Instantiate()
    {
      transform = GameObject.Instantiate(prefab);
      SetParent(MainMenuApplication.Instance.transform);
      BindGameObjects();
      BindInteractiveElements();
    }

    /// <summary>
    /// Closes the bank when a state change to anything other than NotActive arrives. Unchanged
    /// states and NotActive reports are ignored.
    /// </summary>
    private void ProcessActivityInfo(ActivityInfo info)
    {
      if(!info.stateChanged || info.state == ActivityState.NotActive)
        return;
      Hide();
    }

    /// <summary>
    /// Each bookmark gets two listeners. One refills the list from its model list whatever the
    /// toggle value is; the other sets the description only when the tab is switched on.
    /// </summary>
    private void BindInteractiveElements()
    {
      var bankModel = MainMenuApplication.Instance.Model.BankPanelModel;

      buyButton = transform.FindChildComponent<Button>("BuyButton*");
      Button closeButton = transform.FindChildComponent<Button>("CloseButton*");
      closeButton.onClick.AddListener(() => Hide());
      bookmarks[ProductCategory.HardCurrency].AddListener((isOn) =>
        contentManager.FillProductsInfo(bankModel.HardCurrencyProductsInfo));
      bookmarks[ProductCategory.SoftCurrency].AddListener((isOn) =>
        contentManager.FillProductsInfo(bankModel.SoftCurrencyProductsInfo));
      bookmarks[ProductCategory.Premium].AddListener((isOn) =>
        contentManager.FillProductsInfo(bankModel.PremiumProductPriceInfo));
      foreach(var bookmark in bookmarks)
      {
        // The foreach variable is scoped per iteration, so each lambda keeps its own key; for
        // example, the Premium tab looks up "PremiumDescriptionBank".
        bookmark.Value.AddListener((isOn) =>
          {
            if(isOn)
              contentManager.SetDescription(LocalizationManager.instance.GetLocalizedValue(bookmark.Key.ToString() + "DescriptionBank"));
          });
      }
    }

    /// <summary>
    /// The Gold, Silver and Premium children map to HardCurrency, SoftCurrency and Premium.
    /// ContentManager must exist before the bookmark listeners are bound.
    /// </summary>
    private void BindGameObjects()
    {
      var controller = MainMenuApplication.Instance.Controller.BankController;
      contentManager = new ContentManager(transform, controller, MainMenuApplication.Instance.Model.BankPanelModel);
      bookmarks[ProductCategory.HardCurrency] = new BookmarkView(transform.Find("Slots*/Gold*"));
      bookmarks[ProductCategory.SoftCurrency] = new BookmarkView(transform.Find("Slots*/Silver*"));
      bookmarks[ProductCategory.Premium]      = new BookmarkView(transform.Find("Slots*/Premium*"));

      // All tabs share the same label colors: white when enabled and one fixed color when
      // disabled.
      foreach(var bookmark in bookmarks.Values)
      {
        bookmark.EnabledLabelColor = Color.white;
        bookmark.DisabledLabelColor = new Color32(0xAF, 0xB0, 0xB1, 0xFF);
      }
    }

    /// <summary>
    /// Marks the shared info as changed and sends it with this view as sender. Show sends true
    /// after creating the window, and Hide sends false after destroying it.
    /// </summary>
    private void SendActivityChanged(bool isActive)
    {
      if(mediator == null)
        return;
      info.activityInfo.stateChanged = true;
      info.activityInfo.state = isActive ? ActivityState.Active : ActivityState.NotActive;
      mediator.Send(info, this);
    }

    /// <summary>
    /// Logged as JS callbacks. Each of the three order callbacks logs its argument and forwards to
    /// BankController.
    /// </summary>
    public void OnOrderSuccess(string orderId)
    {
      ClientMonitor.logger.Trace(LogTag.View, "JS callback OnOrderSuccess, orderId=" + orderId);
      MainMenuApplication.Instance.Controller.BankController.OnPurchaseSuccess();
    }

    public void OnOrderFail(string errorCode)
    {
      ClientMonitor.logger.Trace(LogTag.View, "JS callback OnOrderFail: errorCode=" + errorCode);
      MainMenuApplication.Instance.Controller.BankController.OnPurchaseFail();
    }

    /// <summary>
    /// Forwards to OnPurchaseSuccess, the same call OnOrderSuccess makes.
    /// </summary>
    public void OnOrderCancel(string sth)
    {
      ClientMonitor.logger.Trace(LogTag.View, "JS callback OnOrderCancel");
      MainMenuApplication.Instance.Controller.BankController.OnPurchaseSuccess();
    }

    /// <summary>
    /// Owns the product list and the description, cost and buy area of one bank instance. Product
    /// rows come from a pool, so every fill first returns all rows to it.
    /// </summary>
    private sealed class ContentManager
    {
      /// <summary>
      /// Bounds, in seconds, of the random delay stored in timeLeftToPlayNextAnim.
      /// </summary>
      private const float MIN_DELAY_BETWEEN_ANIMATION = 1.5f;
      private const float MAX_DELAY_BETWEEN_ANIMATION = 12.0f;
      private Text descriptionLabel;
      /// <summary>
      /// Highlight color for digits and costs. With bytes F5, B6, 1D and FF, the format strings
      /// produce the tag &lt;color=#F5B61DFF&gt;.
      /// </summary>
      private Color32 digitsColor = new Color32(0xF5, 0xB6, 0x1D, 0xff);
      private float timeLeftToPlayNextAnim;
      private BankController controller;
      private PrefabButtonsManager<BankProduct> prefabs;
      private Transform productsContainter;
      private BankPanelModel model;
      private ToggleGroup toggleGroup;
      private Button buyButton;
      private Text buyButtonLabel;
      private Text costLabel;
      private Text costLabelStatic;
      private Image costCurrencyImage;
      /// <summary>
      /// Localized format string, filled with the owned amount of a premium product's alternative
      /// currency.
      /// </summary>
      private string youHaveXLocalized;

      /// <summary>
      /// Looks up all widgets once. The buy button here is the same named child that BankView also
      /// finds.
      /// </summary>
      public ContentManager(Transform bankTransform, BankController controller, BankPanelModel model)
      {
        this.controller = controller;
        this.model = model;
        productsContainter = bankTransform.FindChildComponent<Transform>("ContentScrollView*/Content*");
        toggleGroup = productsContainter.GetComponent<ToggleGroup>();
        Transform prefabPoolContainer = bankTransform.transform.Find("ContentScrollView*/PrefabsPool*");

        buyButton = bankTransform.FindChildComponent<Button>("BuyButton*");
        costLabel = bankTransform.FindChildComponent<Text>("Description*/CostContainer*/Cost*");
        costLabelStatic = bankTransform.FindChildComponent<Text>("Description*/CostStatic*");
        buyButtonLabel = bankTransform.FindChildComponent<Text>("BuyButton*/Text*");
        costCurrencyImage = bankTransform.FindChildComponent<Image>("Description*/CostContainer*/CurrencyImage*");
        descriptionLabel = bankTransform.FindChildComponent<Text>("Description*/Text*");
        InitPrefabsManager(prefabPoolContainer);
        // The float overload of Random.Range includes both bounds, so the first delay lies between
        // 1.5 and 12 seconds.
        timeLeftToPlayNextAnim = UnityEngine.Random.Range(MIN_DELAY_BETWEEN_ANIMATION, MAX_DELAY_BETWEEN_ANIMATION);

        youHaveXLocalized = LocalizationManager.instance.GetLocalizedValue("YouHaveXBank");
      }

      /// <summary>
      /// products[0] is selected only when itemToSelect is null; each later product is selected
      /// when its ProductId equals itemToSelect's. A null itemToSelect is replaced by a default
      /// instance so the loop can compare without null checks. An empty list leaves the buy button
      /// disabled and the cost blank.
      /// </summary>
      public void FillProductsInfo(List<CurrencyProductPriceInfo> products, CurrencyProductPriceInfo itemToSelect = null)
      {
        ClearContent();
        if(products.Count == 0)
        {
          buyButton.interactable = false;
          costLabel.text = "";
        }
        if(products.Count > 0)
          AddCurrencyProduct(products[0], itemToSelect == null);
        if(itemToSelect == null)
          itemToSelect = new CurrencyProductPriceInfo();
        for(int i = 1; i < products.Count; ++i)
        {
          AddCurrencyProduct(products[i], itemToSelect.ProductId == products[i].ProductId);
        }
      }

      /// <summary>
      /// Same scheme as the currency overload, matching on AlternativeCurrencyPriceId and logging a
      /// warning when the list is empty.
      /// </summary>
      public void FillProductsInfo(List<PremiumProductPriceInfo> products, PremiumProductPriceInfo itemToSelect = null)
      {
        ClearContent();
        if(products.Count == 0)
        {
          buyButton.interactable = false;
          costLabel.text = "";
        }
        if(products.Count > 0)
          AddPremiumProduct(products[0], itemToSelect == null);
        else
          ClientMonitor.logger.Warning(LogTag.UnityView, "There aren't bundles to buy premium");

        if(itemToSelect == null)
          itemToSelect = new PremiumProductPriceInfo();
        for(int i = 1; i < products.Count; ++i)
        {
          AddPremiumProduct(products[i], itemToSelect.AlternativeCurrencyPriceId == products[i].AlternativeCurrencyPriceId);
        }
      }

      public void SetDescription(string description)
      {
        descriptionLabel.text = description;
      }

      /// <summary>
      /// Takes a pooled row, fills its labels and icon, and wires its toggle to the shared buy
      /// area.
      /// </summary>
      private void AddCurrencyProduct(CurrencyProductPriceInfo priceInfo, bool select = false)
      {
        BankProduct product = prefabs.Take();
        product.Transform.SetParent(productsContainter, false);
        product.ProductLabel.text = AddColorNodeToDigits(priceInfo.ProductName, digitsColor);
        product.CostLabel.text = string.Format("<color=#{2:X}{3:X}{4:X}{5:X}>{0}</color> {1}", priceInfo.Cost, priceInfo.LocalizedCurrencyName, digitsColor.r, digitsColor.g, digitsColor.b, digitsColor.a);
        product.Image.DownloadIcon(priceInfo.BundleName, ResourceType.AtlasImage);
        product.Toggle.onValueChanged.AddListener((isOn) =>
          {
            // Buy listeners are cleared on every toggle change, so the button does not keep an
            // action from another product.
            buyButton.onClick.RemoveAllListeners();
            if(isOn)
            {
              product.SelectionConcealer.Show();
              buyButton.onClick.AddListener(() => MainMenuApplication.Instance.Controller.BankController.OnCurrencyBuyButtonClick(priceInfo.ProductId));
              costLabel.text = string.Format("<color=#{2:X}{3:X}{4:X}{5:X}>{0}</color> {1}", priceInfo.Cost, priceInfo.LocalizedCurrencyName, digitsColor.r, digitsColor.g, digitsColor.b, digitsColor.a);
              // Currency products hide the currency image and show the static cost caption.
              costCurrencyImage.gameObject.SetActive(false);
              costLabelStatic.enabled = true;
              buyButton.interactable = true;
              buyButtonLabel.text = LocalizationManager.instance.GetLocalizedValue("Buy");
            }
            else
            {
              product.SelectionConcealer.Hide();
              buyButton.interactable = false;
              costLabel.text = "";
            }
          });
        product.Toggle.group = toggleGroup;
        // A reused pooled row can still be on. Assigning isOn the value it already has raises no
        // onValueChanged, so the listener is invoked by hand to fill the buy area.
        if(select)
        {
          if(product.Toggle.isOn)
            product.Toggle.onValueChanged.Invoke(true);
          else
            product.Toggle.isOn = true;
        }
      }

      /// <summary>
      /// The cost text depends on owning the alternative currency. With none, the row shows the
      /// hard currency cost; otherwise it shows the localized text filled with the amount, for
      /// example "3" for three owned.
      /// </summary>
      private void AddPremiumProduct(PremiumProductPriceInfo priceInfo, bool select = false)
      {
        BankProduct product = prefabs.Take();
        product.Transform.SetParent(productsContainter, false);
        product.ProductLabel.text = AddColorNodeToDigits(priceInfo.ProductName, digitsColor);
        product.Image.DownloadIcon(priceInfo.BundleName, ResourceType.AtlasImage);
        product.Toggle.group = toggleGroup;
        // Read once while the row is built, so both the label and the selection logic use the
        // amount at fill time. ShowPremiumActivated refills the list to pick up new values.
        int alternativeCurrencyAmount = model.GetItemPossessionAmount(priceInfo.AlternativeCurrencyId);
        if(alternativeCurrencyAmount == 0)
        {
          product.CostLabel.text = priceInfo.HardCurrencyCost.ToString();
        }
        else
        {
          product.CostLabel.text = string.Format(youHaveXLocalized, alternativeCurrencyAmount.ToString());
        }
        product.Toggle.onValueChanged.AddListener((isOn) =>
          {
            buyButton.onClick.RemoveAllListeners();
            if(isOn)
            {
              product.SelectionConcealer.Show();
              buyButton.onClick.AddListener(() =>
              {
                MainMenuApplication.Instance.Controller.BankController.OnPremiumActivateClick(priceInfo);
                AudioManager.PlayUISound(MainMenuSoundNames.GetSoundName(MainMenuSoundNames.SoundType.buy));
              });
              buyButton.interactable = true;
              buyButtonLabel.text = LocalizationManager.instance.GetLocalizedValue("Activate");
              // Owning the alternative currency blanks the cost and hides its caption and currency
              // icon.
              bool playerHasAlternativeCurrency = alternativeCurrencyAmount != 0;
              costLabel.text = playerHasAlternativeCurrency? string.Empty : priceInfo.HardCurrencyCost.ToString();
              costLabelStatic.enabled = !playerHasAlternativeCurrency;
              costCurrencyImage.gameObject.SetActive(!playerHasAlternativeCurrency);
            }
            else
            {
              buyButton.interactable = false;
              product.SelectionConcealer.Hide();
            }
          });
        if(select)
        {
          if(product.Toggle.isOn)
            product.Toggle.onValueChanged.Invoke(true);
          else
            product.Toggle.isOn = true;
        }
      }

      /// <summary>
      /// Returns every row to the pool through HideAll before a refill.
      /// </summary>
      private void ClearContent()
      {
        prefabs.HideAll();
      }

      /// <summary>
      /// Wraps each run of digits in a color tag. The closing tag comes after the first non-digit
      /// that follows the run, so "100 Gold" becomes "&lt;color=#F5B61DFF&gt;100
      /// &lt;/color&gt;Gold". str must not be empty, since str[0] throws on an empty string.
      /// </summary>
      private string AddColorNodeToDigits(string str, Color32 color)
      {
        string colorNodeStart = string.Format("<color=#{0:X}{1:X}{2:X}{3:X}>", color.r, color.g, color.b, color.a);
        string colorNodeEnd = "</color>";
        StringBuilder resultStr = new StringBuilder();
        if(Char.IsDigit(str[0]))
          resultStr.Append(colorNodeStart);
        resultStr.Append(str[0]);
        for(int i = 1; i < str.Length; ++i)
        {
          if(Char.IsDigit(str[i]) && !Char.IsDigit(str[i - 1]))
          {
            resultStr.Append(colorNodeStart);
            resultStr.Append(str[i]);
          }
          else if(!Char.IsDigit(str[i]) && Char.IsDigit(str[i - 1]))
          {
            resultStr.Append(str[i]);
            resultStr.Append(colorNodeEnd);
          }
          else
          {
            resultStr.Append(str[i]);
          }
        }
        // Closes a digit run that reaches the end of the string.
        if(Char.IsDigit(str[str.Length - 1]))
          resultStr.Append(colorNodeEnd);
        return resultStr.ToString();
      }

      /// <summary>
      /// The pool's first child is the template that the factory clones.
      /// </summary>
      private void InitPrefabsManager(Transform poolContainer)
      {
        GameObject bankProductPrefab = poolContainer.GetChild(0).gameObject;
        Func<BankProduct> BankProductFactory = () => new BankProduct(
          GameObject.Instantiate(bankProductPrefab).transform);
        prefabs = new PrefabButtonsManager<BankProduct>(poolContainer, BankProductFactory);
      }

      /// <summary>
      /// Wraps one pooled product row and its child widgets.
      /// </summary>
      private sealed class BankProduct : IPrefabButton
      {
        public Transform Transform { get; private set;}
        public Toggle Toggle { get; private set;}
        public DownloadableIcon Image { get; private set;}
        public Text CostLabel { get; private set;}
        public Image CurrencyImage { get; private set;}
        public Text ProductLabel { get; private set;}
        public IObjectConcealer SelectionConcealer;
        private Transform bgTransform;

        public BankProduct(Transform transform)
        {
          Transform = transform;
          Toggle = transform.GetComponent<Toggle>();
          Image = transform.FindChildComponent<DownloadableIcon>("ImageFillZone*/Image*");
          CostLabel = transform.FindChildComponent<Text>("CostContainer*/CostText*");
          ProductLabel = transform.FindChildComponent<Text>("AmountText*");
          CurrencyImage = transform.FindChildComponent<Image>("CostContainer*/CurrencyImage*");
          SelectionConcealer = new SimpleObjectConcealer(transform.Find("Selection").gameObject);
        }

        /// <summary>
        /// Removes the previous product's listeners and group and hides the selection mark before
        /// the row is reused. isOn is left unchanged, which the select logic in the Add methods
        /// handles.
        /// </summary>
        public void OnPrefabHide()
        {
          Toggle.onValueChanged.RemoveAllListeners();
          Toggle.group = null;
          SelectionConcealer.Hide();
        }
      }
    }
  }
}
