/*
 * Shows reward popups on one animated panel: custom awards built from item lists or lobby results,
 * level-up awards and match awards, each switched through Animator bool parameters. Reward items
 * are drawn by instantiating a prefab into one of two grids; the custom grid is emptied before
 * each custom award. The panel's own Button acts as the shared OK action. Its listener is replaced
 * per popup: at once for level-up awards, and for custom awards by a coroutine that first waits
 * for the opening animation. The battle reward OK button forwards to it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using GameClient.Inventory;
using GameClient.UI.MainMenu.Controllers;
using UnityEngine;
using UnityEngine.UI;

namespace GameClient.UI.MainMenu.Views
{
  public sealed class RewardPanelView : MonoBehaviour, IReferencingObject
  {
    RewardPanelController controller;
    Animator animator;
    Button getCustomAwardButton;
    Button malevichButton;
    Button getLevelUpAwardButton;
    Button getButtonRewardButton;
    Text levelBeforeRewardText;
    Text receivedSoftCurrencyText;
    Text matchesCountText;
    Text winsCountText;
    Text levelUpReceivedLevelText;
    Text matchAwardReceivedLevelText;
    Text xpAmountText;
    Scrollbar levelProgressBar;
    GameObject itemPrefab;
    Transform battleRewardGrid;
    Transform customRewardGrid;

    public void InitReferences()
    {
      controller = MainMenuApplication.Instance.Controller.RewardPanelController;
    }

    void Awake()
    {
      animator = GetComponent<Animator>();

      receivedSoftCurrencyText = transform.FindChildComponent<Text>("BattleReward*/Texts*/Currency*/SoftCurrencyText*");
      levelBeforeRewardText = transform.FindChildComponent<Text>("BattleReward*/Level*");
      levelProgressBar = transform.FindChildComponent<Scrollbar>("BattleReward*/Scrollbar*");
      getCustomAwardButton = transform.FindChildComponent<Button>("CustomReward*/GetCustomRewardButton*");
      //Prefabs
      itemPrefab = UnityEngine.Resources.Load<GameObject>("Prefabs/UI/MainMenu/RewardItem");
      //ItemGrids
      battleRewardGrid = transform.FindChildComponent<Transform>("BattleReward*/ItemsScrollRect*/ItemsGrid*");
      customRewardGrid = transform.FindChildComponent<Transform>("CustomReward*/ItemsScrollView*/ItemsGrid*");

      matchesCountText = transform.FindChildComponent<Text>("BattleReward*/Texts*/MatchesCountText*");
      winsCountText = transform.FindChildComponent<Text>("BattleReward*/Texts*/WinsCount*");
      xpAmountText = transform.FindChildComponent<Text>("BattleReward*/Xp*/Text*");
      getLevelUpAwardButton = transform.FindChildComponent<Button>("LevelUpReward*/GetRewardButton*");
      levelUpReceivedLevelText = transform.FindChildComponent<Text>("LevelUpReward*/ReceivedLevelText*");
      matchAwardReceivedLevelText = transform.FindChildComponent<Text>("BattleReward*/Texts*/ReceivedLevelsText*");
      getButtonRewardButton = transform.FindChildComponent<Button>("BattleReward*/OkButton*");

      // The panel's own Button is the shared OK action that each popup rebinds.
      malevichButton = GetComponent<Button>();
      BindInteractiveElements();
    }
    void BindInteractiveElements()
    {
      getCustomAwardButton.onClick.AddListener(() => {
          animator.SetBool("CustomAward", false);
      });
      // Passes the Invoke method of the panel button's event, so a click runs whatever listeners
      // that event holds at click time, including ones added later.
      getButtonRewardButton.onClick.AddListener(malevichButton.onClick.Invoke);
    }
    public void ShowCustomAward(ItemPossession[] award, Action onOkButtonClick)
    {
      // Cancels a rebinding still waiting from a previous popup before new content is shown.
      StopAllCoroutines();
      ClearCustomRewardGrid();

      foreach (var itemPosession in award)
      {
        AddItemCustomReward(itemPosession);
      }

      animator.SetBool("CustomAward", true);
      ReinitMalevichCallback(onOkButtonClick);
    }

    public void ShowCustomAward(Common.Lobby.Protocol.L2C.BuyBundleResult buyBundles, Action onOkButtonClick)
    {
      StopAllCoroutines();
      ClearCustomRewardGrid();
      foreach (Common.Lobby.Protocol.L2C.ItemAmount item in buyBundles.ItemAmount)
      {
        // Lobby results carry item ids and amounts; each one is resolved through the item
        // catalogue and wrapped with possession id 0 for display.
        ItemPossession itemPosession = new ItemPossession(ItemsManager.Instance.GetItemInfoById(item.item), item.amount, 0);
        AddItemCustomReward(itemPosession);
      }

      animator.SetBool("CustomAward", true);
      ReinitMalevichCallback(onOkButtonClick);
    }

    public void ShowCustomAward(Common.Lobby.Protocol.L2C.TakeExtractedContentResult buyBundles, Action onOkButtonClick)
    {
      StopAllCoroutines();
      ClearCustomRewardGrid();
      foreach (Common.Lobby.Protocol.L2C.ItemAmount item in buyBundles.ItemAmount)
      {
        ItemPossession itemPosession = new ItemPossession(ItemsManager.Instance.GetItemInfoById(item.item), item.amount, 0);
        AddItemCustomReward(itemPosession);
      }

      animator.SetBool("CustomAward", true);
      ReinitMalevichCallback(onOkButtonClick);
    }

    public void ShowLevelUpAward(int receivedLevel, Action onOkButtonClick)
    {
      StopAllCoroutines();
      levelUpReceivedLevelText.text = receivedLevel.ToString();

      animator.SetBool("LevelUpAward", true);

      // Unlike custom awards, the level-up popup rebinds both buttons at once, without waiting for
      // the animation.
      malevichButton.onClick.RemoveAllListeners();
      malevichButton.onClick.AddListener(() =>
      {
        onOkButtonClick();
      });
      getLevelUpAwardButton.onClick.RemoveAllListeners();
      getLevelUpAwardButton.onClick.AddListener(() =>
      {
        onOkButtonClick();
      });

    }

    public void MatchAwardClose()
    {
      animator.SetBool("MatchAward", false);
    }

    public void CloseCustomAward()
    {
      animator.SetBool("CustomAward", false);
    }

    public void LevelUpAwardClose()
    {
      // Closing a level-up award also clears the match award flag, so both popups close together.
      animator.SetBool("LevelUpAward", false);
      animator.SetBool("MatchAward", false);
    }


    void AddItemToMatchAward(ItemPossession itemPossession)
    {
      AddItemToAward(itemPossession, battleRewardGrid);
    }

    void AddItemCustomReward(ItemPossession itemPossession)
    {
      AddItemToAward(itemPossession, customRewardGrid);
    }

    void ClearMatchAwardGrid()
    {
      ClearItemsGrid(battleRewardGrid);
    }

    void ClearCustomRewardGrid()
    {
      ClearItemsGrid(customRewardGrid);
    }

    void AddItemToAward(ItemPossession itemPossession, Transform itemsGrid)
    {
      // Each item gets a new prefab instance; SetParent with false keeps the prefab's local layout
      // values instead of its world position.
      GameObject itemPrefabGo = Instantiate(itemPrefab);
      itemPrefabGo.transform.SetParent(itemsGrid, false);
      itemPrefabGo.transform.FindChildComponent<DownloadableIcon>("ImageFill*/Image*").DownloadIcon(itemPossession);
      itemPrefabGo.transform.FindChildComponent<Text>("CounterText*").text = itemPossession.Amount.ToString();
      itemPrefabGo.transform.FindChildComponent<Text>("NameText*").text = LocalizationManager.instance.GetLocalizedValue(itemPossession.Name);
    }

    void ClearItemsGrid(Transform itemsGrid)
    {
      // Destroy takes effect at the end of the frame, so iterating the grid's children while
      // destroying them skips none; the old children still exist during the current frame.
      foreach (var item in itemsGrid)
      {
        Destroy((item as Transform).gameObject);
      }
    }

    void SetUserXpProgressbar(float xpToShow, float xpForNextLevel)
    {
      // Zero required XP shows a full bar instead of dividing by zero. Otherwise the size is the
      // ratio: 250 of 1000 gives 0.25.
      if (xpForNextLevel == 0)
      {
        levelProgressBar.size = 1f;
        return;
      }
      levelProgressBar.size = xpToShow / xpForNextLevel;
    }

    void ReinitMalevichCallback(Action action)
    {
      StartCoroutine(InitMalevichCallbackAfterCustomRewardAnim(action));
    }

    /// <summary>
    /// Waits until the animator's base layer enters the LevelUpOpen state and its normalizedTime
    /// reaches the state's length, then swaps in the new OK action. Until then, a click still runs
    /// the previous listeners.
    /// </summary>
    IEnumerator InitMalevichCallbackAfterCustomRewardAnim(Action action)
    {
      while (animator.GetCurrentAnimatorStateInfo(0).IsName("LevelUpOpen") == false)
      {
        yield return null;
      }

      while (animator.GetCurrentAnimatorStateInfo(0).normalizedTime < animator.GetCurrentAnimatorStateInfo(0).length)
      {
        yield return null;
      }

      malevichButton.onClick.RemoveAllListeners();
      malevichButton.onClick.AddListener(() =>
      {
        action();
      });
    }

    /// <summary>
    /// Merges items into a running sum keyed by item Id. A repeated Id becomes a new possession
    /// with the amounts added and the incoming item's PossessionId: 3 stored plus 2 incoming gives
    /// 5. A new Id is stored as given.
    /// </summary>
    void AddItemsToMatchAwardSum(List<ItemPossession> items, ref Dictionary<ulong, ItemPossession> matchAwardSum)
    {
      foreach (var item in items)
      {
        if (matchAwardSum.ContainsKey(item.Id))
        {
          matchAwardSum[item.Id] = new ItemPossession(item, item.Amount + matchAwardSum[item.Id].Amount, item.PossessionId);
        }
        else
        {
          matchAwardSum[item.Id] = item;
        }
      }
    }
  }
}
