/*
 * Builds and dresses a 3D player model for the main menu from the current profile's loadout, and
 * covers it with a fading preloader while clothes load. Init waits in a polling coroutine until
 * the item catalogue is filled, then LoadPlayerModel creates the model and one ModelSlot per
 * clothes slot; each slot adds its own loader component to the shared model object. Each finished
 * load calls back into CheckInitialization, which reveals the model and hides the preloader only
 * once every slot reports initialized. SetItemToSlot and LoadPlayersEquip later swap item names on
 * existing slots and raise the preloader again until that check passes.
 */
using System.Collections;
using System.Collections.Generic;
using Common;
using GameClient;
using GameClient.Inventory;
using GameClient.Inventory.Loaders;
using GameClient.Network;
using UnityEngine;

namespace GameClient.UI.MainMenu.Views
{
  public sealed class PlayerModel3DView : MonoBehaviour
  {
    GameObject playerModel;
    CanvasGroup preloader;
    Rotator rotator;
    /// <summary>
    /// Keyed by equipment slot and filled only in LoadPlayerModel; every later item change and the
    /// readiness check read from it.
    /// </summary>
    Dictionary<EquipmentSlot, ModelSlot> equipedSlots = new Dictionary<EquipmentSlot, ModelSlot>();

    public void Init()
    {
      StartCoroutine(WaitForEquipItemsLoaded(() => {
        LoadPlayerModel();
      }));
      // Assigned after StartCoroutine, which may already have run LoadPlayerModel if the catalogue
      // was filled; SetPreloaderState does nothing while this field is null.
      preloader = transform.FindChildComponent<CanvasGroup>("3dPlayerModelPreloader*");
    }

    public void SetItemToSlot(BaseItemInfo t)
    {
      // Only the slots created in LoadPlayerModel are on the model; an item of another slot, such
      // as a weapon, leaves it as it is.
      if (!equipedSlots.ContainsKey(t.Slot))
        return;
      if (equipedSlots[t.Slot].loader.ItemName != t.Name)
        SetPreloaderState(true);
      equipedSlots[t.Slot].loader.ItemName = t.Name;
    }

    /// <summary>
    /// Called by each ModelSlot when its clothes finish loading. Returns false while any slot is
    /// still loading; only when all are done does it reset the animator, restore the model from
    /// zero scale to full size and hide the preloader.
    /// </summary>
    public bool CheckInitialization()
    {
      foreach (var slot in equipedSlots.Values)
      {
        if (slot.isInitialized == false)
          return false;
      }

      playerModel.GetComponent<SkinAnimationLoader>().ResetAnimator();
      playerModel.transform.localScale = Vector3.one;

      SetPreloaderState(false);
      return true;
    }

    void LoadPlayerModel()
    {
      // Without a current loadout nothing is built, and playerModel stays unset.
      if (LobbyNet.instance.CurrentProfile.CurrentLoadout != null)
      {
        // Create base playermodel
        LoadoutInfo loadoutInfo = LobbyNet.instance.CurrentProfile.CurrentLoadout;
        playerModel = new GameObject("Player");
        // Zero scale keeps the half-dressed model invisible until CheckInitialization sets it to
        // one.
        playerModel.transform.localScale = Vector3.zero;
        Transform spawnPoint = GameObject.Find("spawnPoint").transform;
        playerModel.transform.localPosition = spawnPoint.localPosition;
        playerModel.transform.localRotation = spawnPoint.localRotation;
        // The scene marker only supplies the pose and is destroyed once that pose is copied.
        Destroy(spawnPoint.gameObject);
        var skinAnimationLoader = playerModel.AddComponent<SkinAnimationLoader>();
        skinAnimationLoader.applyRootMotion = false;
        skinAnimationLoader.skipUiMode = false;
        skinAnimationLoader.ItemName = "default";

        rotator = transform.Find("Rotator").GetComponent<Rotator>();
        rotator.SetPlayer(playerModel.transform);
        foreach (EquipmentSlot slot in System.Enum.GetValues(typeof(EquipmentSlot)))
        {
          // A slot is taken when it is not Invalid, holds a non-null item in the loadout, and all
          // its flag bits lie inside the clothes mask. For example, with mask 0b0110, slot 0b0100
          // passes because 0b0110 & 0b0100 == 0b0100, while slot 0b1000 fails.
          if (slot != EquipmentSlot.Invalid && 
            loadoutInfo.Content.ContainsKey(slot) && 
            loadoutInfo.Content[slot] != null && 
            (ItemsManager.Instance.clothesSlots & slot) == slot)
          {
            equipedSlots[slot] = new ModelSlot(loadoutInfo.Content[slot],
                                                playerModel,
                                                CheckInitialization);
          }
        }
        MainCanvas.HideLoadingScreen();
      }
    }

    /// <summary>
    /// Reapplies the loadout to the existing model. It touches only slots that already exist and
    /// whose loaded item name differs from the loadout's, so no preloader is shown when nothing
    /// changed.
    /// </summary>
    public void LoadPlayersEquip()
    {
      LoadoutInfo loadoutInfo = LobbyNet.instance.CurrentProfile.CurrentLoadout;
      foreach (EquipmentSlot slot in System.Enum.GetValues(typeof(EquipmentSlot)))
      {
        if (slot != EquipmentSlot.Invalid && 
            loadoutInfo.Content.ContainsKey(slot) && 
            loadoutInfo.Content[slot] != null && 
            (slot & ItemsManager.Instance.clothesSlots) == slot &&
            equipedSlots.ContainsKey(slot) &&
            equipedSlots[slot].loader.ItemName != loadoutInfo.Content[slot].Name)
        {
          SetPreloaderState(true);
          SetItemToSlot(loadoutInfo.Content[slot]);
        }
      }
    }

    IEnumerator WaitForEquipItemsLoaded(System.Action onInitComplete)
    {
      // Polls once per frame with no timeout, waiting as long as the catalogue is null or empty.
      while (ItemsManager.Instance.EquipItems == null || ItemsManager.Instance.EquipItems.Count == 0)
      {
        yield return null;
      }
      onInitComplete();
    }

    IEnumerator ShowPreloader()
    {
      // Raises alpha by the frame time, so a fade from 0 takes about one second. The loop stops
      // before passing 1, and the line after it clamps alpha to exactly 1.
      while (preloader.alpha + Time.deltaTime < 1f)
      {
        preloader.alpha += Time.deltaTime;
        yield return null;
      }
      preloader.alpha = 1f;
    }

    void SetPreloaderState(bool enabled)
    {
      if (preloader != null)
      {
        if (enabled)
        {
          // Stops every coroutine on this component, including a fade already running, so showing
          // and hiding never compete over alpha.
          StopAllCoroutines();
          preloader.gameObject.SetActive(true);
          StartCoroutine(ShowPreloader());
        }
        else
        {
          StopAllCoroutines();
          preloader.gameObject.SetActive(false);
          preloader.alpha = 0f;
        }
      }
    }
  }

  public class ModelSlot
  {
    public delegate bool initialized();
    public event initialized onInitialize;
    public ClothesLoader loader;
    public bool isInitialized;
    public bool isDownloading;
    public IItemPossession attachedItem;
    public GameObject modelObject;

    public ModelSlot(BaseItemInfo item, GameObject modelObject, initialized onLoaded)
    {
      this.onInitialize += onLoaded;
      // Cap slots get a hat loader and every other slot gets a clothes loader; both are added as
      // components on the shared model object.
      if (item.Slot == EquipmentSlot.Cap)
      {
        loader = modelObject.AddComponent<ThirdPersonHatLoader>();
      }
      else
      {
        loader = modelObject.AddComponent<ThirdPersonClothesLoader>();
      }
      loader.OnClothesCreated += OnClothesLoaded;
      loader.ItemName = item.Name;
    }

    /// <summary>
    /// Keeps the first created clothes object, marks the slot done and raises onInitialize, which
    /// drives the owner's readiness check.
    /// </summary>
    public void OnClothesLoaded(ClothesLoader clothesLoader)
    {
      modelObject = clothesLoader.Clothes[0];
      isInitialized = true;
      onInitialize();
    }
  }

}
