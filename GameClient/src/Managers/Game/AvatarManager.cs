/*
 * Keeps the client's avatar objects in step with the game state. Each frame it removes corpses the
 * state has dropped, handles avatars that have vanished, spawns new ones, then commits handle
 * changes. A spawned remote avatar takes a model from a pool chosen by loadout, and the local
 * avatar reuses one first-person rig built by CreateLocalAvatar. Handle tables, per-loadout pools,
 * per-frame equipment info and the pool holding the local player's corpse are shared across the
 * steps. CreateLocalAvatar must run before the local avatar spawns, because the add step and the
 * Local* properties use the components it creates.
 */
using System;
using System.Collections.Generic;
using Common;
using UnityEngine;
using Common.Game;
using System.Linq;
using static Common.Game.Damage;
using ES;
using GameClient.Audio;
using GameClient.Inventory.Loaders;
using GameClient.Inventory.Controllers;
using GameClient.Pools;
using GameClient.Inventory.Items;
using GameClient.Player;
using GameClient.Player.HUD;
using GameClient.Storage;
using GameClient.UI.HUD;
using Avatar = Common.Game.Avatar;

namespace GameClient.Managers.Game {
  public partial class AvatarManager: Manager
  {
    /// <summary>
    /// The first camera found in the scene whose tag is not "CanvasCamera". It is active while no
    /// local avatar is alive and turned off when the local avatar spawns.
    /// </summary>
    public readonly Camera   cameraInScene;
    /// <summary>
    /// Set only by FirstPersonDeath when a corpse is shown. It is destroyed when the local avatar
    /// respawns.
    /// </summary>
    public GameObject deathCamera;
    /// <summary>
    /// The processors below are each built once in the constructor around a prepared query. They
    /// are then invoked by FrameUpdate, ForceDeleteCorpses or LoadWeaponMods.
    /// </summary>
    private Action<AvatarManager>                                                     addAvatars;
    private Action                                                                    updateAvatars;
    private Action                                                                    deleteCorpses;
    private Action                                                                    forceDeleteCorpses;
    private Action<GameMatch, WeaponDescription, ulong>                               weaponModLoadAction;
    /// <summary>
    /// Client-side tables keyed by avatar id. avatarTable mirrors live avatars and corpseTable
    /// mirrors the state's corpse table, so each frame the comparer can diff them against the
    /// state.
    /// </summary>
    public  Handles                                                                   handles = new Handles();
    private GameObject                                                                firstPersonAvatar;
    private AvatarDescription                                                         firstPersonAvatarDescription;
    public  WeaponDescription                                                         firstPersonPrimaryWeaponDescription;
    public  WeaponDescription                                                         firstPersonSecondaryWeaponDescription;
    private FirstPersonWeaponLoader                                                   firstPersonPrimaryWeaponLoader;
    private FirstPersonWeaponLoader                                                   firstPersonSecondaryWeaponLoader;
    private FirstPersonWeaponAnimationController                                      firstPersonWeaponAnimationController;
    private CameraAimController                                                       firstPersonCameraAimController;
    private FirstPersonCameraWithWeaponCamera                                         firstPersonCameraWithWeaponCamera;
    private FirstPersonPlayerSoundController                                           firstPersonPlayerSoundController;
    private HandsItemSkeletonLoader                                                   firstPersonHandsItemSkeletonLoader;
    private FirstPersonHandsItemAnimationController                                   firstPersonHandsItemAnimationController;
    private QteController                                                             firstPersonQteController;
    private List<Component>                                                           firstPersonPrimaryModComponents;
    private List<Component>                                                           firstPersonSecondaryModComponents;
    private BleedEffect                                                               firstPersonBleedEffect;
    /// <summary>
    /// The pool that the local player's current corpse model came from. On respawn its corpse is
    /// returned so the model can be reused, and it is cleared whenever that corpse is put back by
    /// any path.
    /// </summary>
    private AvatarPool                                                                firstPersonAvatarCorpsePool;
    /// <summary>
    /// The loadout the local avatar spawned with. FirstPersonDeath reads it to pick the pool that
    /// supplies the corpse model.
    /// </summary>
    private ulong                                                                     firstPersonAvatarLoadout;
    /// <summary>
    /// Set through SetKillerId, reset to 0 on each local spawn, and handed to the death camera.
    /// </summary>
    private ulong                                                                     killerId;
    /// <summary>
    /// Fallback pool of 12 models with the default clothes, no hat and one weapon named "mp5" with
    /// id 0. It is used while a loadout has no pool of its own, or while that pool is not ready but
    /// still holds models.
    /// </summary>
    private readonly AvatarPool                                                       defaultAvatarPool = new AvatarPool(12, Config.DefaultClothes, null, new[] { new KeyValuePair<ulong, string>(0, "mp5") }, false, true);
    /// <summary>
    /// One pool per loadout id, each built with a single model at the end of the add step. An entry
    /// is dropped once its loadout no longer exists in the profiles.
    /// </summary>
    private readonly Dictionary<ulong, AvatarPool>                                    loadoutAvatarPools = new Dictionary<ulong, AvatarPool>();
    /// <summary>
    /// Keyed by avatar id. It is filled during one add step for avatars whose loadout has no pool
    /// yet, then turned into pools and cleared before that step returns.
    /// </summary>
    private readonly Dictionary<ulong, ItemInfo>                                      itemInfoForPool = new Dictionary<ulong, ItemInfo>();
    public  bool                                                                      cameraDisabled;
    /// <summary>
    /// An id of 0 means no local avatar is alive, because SetLocalAvatarEnabled(false) zeroes it.
    /// In that case all these properties return null.
    /// </summary>
    public  AvatarDescription                                                         LocalAvatarDescription { get { return firstPersonAvatarDescription.id != 0 ? firstPersonAvatarDescription : null; } }
    public  Camera                                                                    LocalAvatarCamera { get { return firstPersonAvatarDescription.id != 0 ? firstPersonCameraWithWeaponCamera.WorldCamera : null; } }
    public  FirstPersonWeaponAnimationController                                      LocalWeaponAnimationController { get { return firstPersonAvatarDescription.id != 0 ? firstPersonWeaponAnimationController : null; } }
    public  FirstPersonCameraWithWeaponCamera                                         LocalAvatarCameraWithWeaponCamera { get { return firstPersonAvatarDescription.id != 0 ? firstPersonCameraWithWeaponCamera : null; } }
    public  QteController                                                             LocalQteController { get { return firstPersonAvatarDescription.id != 0 ? firstPersonQteController : null; } }

    /// <summary>
    /// Table set that holds the client-side handles; Commit applies pending adds and deferred
    /// deletes.
    /// </summary>
    public class Handles : TableSet<Handles>
    {
      public Table<AvatarDescriptionHandle>                     avatarTable;
      public Table<CorpseHandle>                                corpseTable;
      public Table<MarkerHandle>                                marker;
    }

    /// <summary>
    /// Links a live avatar id to the AvatarDescription shown for it.
    /// </summary>
    public struct AvatarDescriptionHandle : IComponent
    {
      public AvatarDescription                                  avatarDescription;
    }

    /// <summary>
    /// Links a corpse id to the object that shows it. A null avatarPoolItem means the object is
    /// destroyed, not returned to a pool, when the corpse goes.
    /// </summary>
    public struct CorpseHandle : IComponent
    {
      public GameObject                                         avatarObject;
      public AvatarPool.AvatarItem                              avatarPoolItem;
    }

    /// <summary>
    /// Component with no fields, used only to mark rows in the marker table.
    /// </summary>
    public struct MarkerHandle : IComponent
    {
    }

    /// <summary>
    /// Equipment gathered for one avatar so a pool of matching models can be built for its loadout.
    /// </summary>
    private class ItemInfo
    {
      public ulong            loadout;
      public string           hat;
      public readonly List<string>                  clothes = new List<string>();
      public readonly List<KeyValuePair<ulong, string>>   weapons = new List<KeyValuePair<ulong, string>>();
    }
    /// <summary>
    /// Scratch list reused every frame for pool keys to drop. Keys cannot be removed from a
    /// Dictionary while it is being enumerated.
    /// </summary>
    private List<ulong>       elementsToRemove = new List<ulong>();
    public AvatarManager(GameMatch gameMatch, QueryExecutor queryExecutor) : base(gameMatch) {
      name = "AvatarManager";

      addAvatars = MakeProcessorAddAvatars(queryExecutor);
      updateAvatars = MakeProcessorUpdateAvatars(queryExecutor);
      deleteCorpses = MakeProcessorDeleteCorpses(queryExecutor);
      forceDeleteCorpses = MakeProcessorForceDeleteCorpses(queryExecutor);
      weaponModLoadAction = MakeProcessorWeaponModLoad(queryExecutor);

      // Takes the first camera returned that is not tagged "CanvasCamera". The lines after assume
      // such a camera exists.
      foreach (var camera in UnityEngine.Object.FindObjectsOfType<Camera>()) {
        if (camera.tag == "CanvasCamera") {
          continue;
        }
        cameraInScene = camera;
        break;
      }

      // Clears the UI layer's bit from the culling mask. With UI on layer 5, the mask is ANDed
      // with ~32, so the scene camera stops drawing UI objects.
      cameraInScene.cullingMask &= ~(1 << LayerMask.NameToLayer("UI"));
      AudioManager.ResetAudioListener();
    }

    /// <summary>
    /// Order matters. updateAvatars leaves the comparer's added rows for avatar ids present in the
    /// state but not in avatarTable, and addAvatars reads those rows. Corpses removed first give
    /// their pool models back before the add step draws from the pools.
    /// </summary>
    public override void FrameUpdate() {
      deleteCorpses();
      updateAvatars();
      addAvatars(this);
      handles.Commit();
    }

    /// <summary>
    /// Public entry to the mod processor; attaches mod components to the given weapon for the given
    /// avatar.
    /// </summary>
    public void LoadWeaponMods(WeaponDescription weaponDescription, ulong avatarID) {
      weaponModLoadAction(gameMatch, weaponDescription, avatarID);
    }

    /// <summary>
    /// Two paths. If the weapon's item name has an entry in DefaultMods.defaultMods, it adds a slot
    /// list, one loader per default mod, one loader for the weapon itself and an applier, and
    /// returns without reading the game state. Otherwise it scans every weapon mod in the state and
    /// keeps those on this avatar's equipped item with this weapon's id.
    /// </summary>
    private Action<GameMatch, WeaponDescription, ulong> MakeProcessorWeaponModLoad(QueryExecutor queryExecutor) {
      var modsQuery = new Query().Join<GameStateTables>().Components<WeaponMod>(ts => ts.weaponMod)
                                 .Join<ItemTables>(ts => ts.weaponMod, wm => wm.mod).Components<WeaponModifier, Item>(ts => ts.weaponModifier, ts => ts.item)
                                 .Prepare(queryExecutor);
      // modLoaders is local to each call, so the arrays stored on different weapons never share
      // contents.
      return (gameMatch, weaponDescription, avatarID) => {
        var modLoaders = new List<WeaponModLoader>();
        DefaultMods.Mod[] mod;
        if (DefaultMods.defaultMods.TryGetValue(weaponDescription.weaponLoader.ItemName, out mod))
        {
          weaponDescription.weaponModSlotList = weaponDescription.weaponLoader.gameObject.AddComponent<WeaponModSlotList>();
          foreach (var modItem in mod)
          {
            var modLoader = weaponDescription.weaponLoader.gameObject.AddComponent<WeaponModLoader>();
            modLoader.Load(modItem.name);
            modLoaders.Add(modLoader);
            weaponDescription.weaponModSlotList.Add(modItem.slot);
          }
          var currentWeaponModLoader = weaponDescription.gameObject.AddComponent<WeaponModLoader>();
          currentWeaponModLoader.customWeaponModSlotList = weaponDescription.weaponModSlotList;
          currentWeaponModLoader.LoadByCurrentWeapon(weaponDescription.weaponLoader);
          modLoaders.Add(currentWeaponModLoader);
          weaponDescription.weaponModLoaders = modLoaders.ToArray();

          weaponDescription.weaponModApplier = weaponDescription.weaponLoader.gameObject.AddComponent<WeaponModApplier>();
          weaponDescription.weaponModApplier.customWeaponModLoaders = weaponDescription.weaponModLoaders;
          weaponDescription.weaponModApplier.SetWeaponLoader(weaponDescription.weaponLoader);
          return;
        }
        
        var gamestate = gameMatch.gamestate;
        // The query joins each weapon mod to its item row through the mod reference, giving the
        // slot from WeaponModifier and the model name from Item.
        modsQuery.Exec(gamestate, gamestate.tables, gamestate.items, (GameState gs, ulong weaponModId, ref WeaponMod weaponMod, ulong weaponModifierId, ref WeaponModifier weaponModifier, ref Item item) => {
          // weaponMod.weapon is an equipped-item id. Its row tells which avatar owns the mod and
          // which item it is fitted to.
          var equippedItemOfWeaponMod = gs.tables.equippedItem.GetCopy(weaponMod.weapon);
          if (equippedItemOfWeaponMod.avatar != avatarID) {
            return;
          }
          if (equippedItemOfWeaponMod.item != weaponDescription.id) {
            return;
          }
          // The slot list is created only when the first matching mod appears, so a weapon with no
          // mods gets no slot list, loaders or applier.
          if (weaponDescription.weaponModSlotList == null)
          {
            weaponDescription.weaponModSlotList = weaponDescription.weaponLoader.gameObject.AddComponent<WeaponModSlotList>();
          }
          weaponDescription.weaponModSlotList.Add(weaponModifier.slot);
          var modLoader = weaponDescription.weaponLoader.gameObject.AddComponent<WeaponModLoader>();

          modLoader.customWeaponModSlotList = weaponDescription.weaponModSlotList;
          modLoader.Load(item.name);
          modLoaders.Add(modLoader);
        });
        
        // A null slot list here means no mod matched, so the weapon keeps no mod components.
        if (weaponDescription.weaponModSlotList != null)
        {
          var currentWeaponModLoader = weaponDescription.weaponLoader.gameObject.AddComponent<WeaponModLoader>();
          currentWeaponModLoader.customWeaponModSlotList = weaponDescription.weaponModSlotList;
          currentWeaponModLoader.LoadByCurrentWeapon(weaponDescription.weaponLoader);
          modLoaders.Add(currentWeaponModLoader);
          weaponDescription.weaponModLoaders = modLoaders.ToArray();

          weaponDescription.weaponModApplier = weaponDescription.weaponLoader.gameObject.AddComponent<WeaponModApplier>();
          weaponDescription.weaponModApplier.customWeaponModLoaders = weaponDescription.weaponModLoaders;
          weaponDescription.weaponModApplier.SetWeaponLoader(weaponDescription.weaponLoader);
        }
      };
    }

    /// <summary>
    /// Puts every corpse model taken from this pool back into it and schedules its handle for
    /// deletion, so that Get has a model to hand out. The corpse disappears before the state
    /// removes it. Deletions are deferred so the loop's indices stay valid.
    /// </summary>
    private void AddCorpseToPool(AvatarPool pool) {
      var deleter = handles.GetDeferredDeleter(handles.corpseTable);
      for (var index = 0; index < handles.corpseTable.count; index++) {
        var corpseItem = handles.corpseTable.data[index].avatarPoolItem;
        if (corpseItem.pool != pool) {
          continue;
        }
        corpseItem.pool.Put(corpseItem);
        deleter.Delete(handles.corpseTable.ids[index]);
        if (firstPersonAvatarCorpsePool == pool) {
          firstPersonAvatarCorpsePool = null;
        }
      }
    }

    /// <summary>
    /// Builds the add step. queryAdd visits each added avatar with its loadout, team data and
    /// transform, and itemsQuery visits every equipped item joined to its avatar and its item.
    /// </summary>
    private Action<AvatarManager> MakeProcessorAddAvatars(QueryExecutor queryExecutor) {
      var queryAdd = new Query().Join<CompareTables>().Components<CompareComponent>(ts => ts.added)
                                .Join<GameStateTables>().Components<AvatarLoadout, Avatar, Transformation>(ts => ts.avatarLoadout, ts => ts.avatar, ts => ts.transformation)
                                .Prepare(queryExecutor);

      var itemsQuery = new Query().Join<GameStateTables>().Components<EquippedItem>(ts => ts.equippedItem)
                                  .Join<GameStateTables>(ts => ts.equippedItem, ei => ei.avatar).Components<Avatar>(ts => ts.avatar)
                                  .JoinTo1<ItemTables>(ts => ts.equippedItem, ei => ei.item).Components<Item>(ts => ts.item)
                                  .Prepare(queryExecutor);

      new Query().Join<Handles>().Components<AvatarDescriptionHandle>(ts=>ts.avatarTable)
                                  .Join<GameStateTables>().Components<Avatar>(ts=>ts.avatar).Prepare(queryExecutor);

      return avatarManager => {
        var gameMatch = GameMatch.instance;
        // Pools whose loadout was removed from the profiles are dropped first. This runs every
        // frame, even when nothing was added.
        var deleteList = elementsToRemove;
        deleteList.Clear();
        foreach (var kvp in loadoutAvatarPools) {
          if (!gameMatch.gamestate.profiles.loadout.Exists(kvp.Key)) {
            deleteList.Add(kvp.Key);
          }
        }
        if (deleteList.Count > 0) {
          foreach (var key in deleteList) {
            loadoutAvatarPools.Remove(key);
          }
        }
        // With no added rows nothing is spawned, and itemInfoForPool stays empty.
        if (gameMatch.gamestate.comparer.tables.added.count == 0) {
          return;
        }

        var gameStateTables = gameMatch.gamestate.tables;
        queryAdd.Exec(avatarManager, gameMatch.gamestate.comparer.tables, gameStateTables, (AvatarManager avatarManager_, ulong addId, ref CompareComponent add, ulong avatarId, ref AvatarLoadout avatarLoadout, ref Avatar avatar, ref Transformation transformation) => {
          var currentMatch = GameMatch.instance;

          GameObject avatarGameObject;
          AvatarDescription avatarDescription;
          AvatarPool.AvatarItem avatarPoolItem = null;
          // The local avatar reuses the persistent first-person rig; only remote avatars take
          // pooled models.
          if (avatarId == currentMatch.localAvatarID) {
            avatarManager_.killerId = 0u;
            avatarGameObject = avatarManager_.firstPersonAvatar;
            avatarDescription = avatarManager_.firstPersonAvatarDescription;
            firstPersonAvatarLoadout = avatarLoadout.loadout;
            // Records the loadout so a pool is built for it at the end of this step, for later use
            // as the local corpse. Dictionary.Add throws if the same avatar id is added twice
            // before the clear at the end.
            if (!avatarManager_.loadoutAvatarPools.ContainsKey(avatarLoadout.loadout)) {
              avatarManager_.itemInfoForPool.Add(avatarId, new ItemInfo { loadout = avatarLoadout.loadout });
            }

            // Returns the previous life's corpse model to its pool before this life begins.
            if (avatarManager_.firstPersonAvatarCorpsePool != null) {
              avatarManager_.AddCorpseToPool(avatarManager_.firstPersonAvatarCorpsePool);
              avatarManager_.firstPersonAvatarCorpsePool = null;
            }
            avatarDescription.isEnemy = !(avatar.team == gameMatch.localTeamID);
          } else {
            // Example of pool choice: loadout 7 with no pool falls back to the default pool and is
            // recorded so a pool is built. A pool that exists but is not Ready is used after its
            // corpse is reclaimed when its Count is 0. If it still has models, the default pool is
            // used instead.
            AvatarPool avatarPool;
            if (!avatarManager_.loadoutAvatarPools.TryGetValue(avatarLoadout.loadout, out avatarPool)) {
              avatarPool = avatarManager_.defaultAvatarPool;
              avatarManager_.itemInfoForPool.Add(avatarId, new ItemInfo { loadout = avatarLoadout.loadout });
            } else if (!avatarPool.Ready) {
              if (avatarPool.Count == 0) {
                avatarManager_.AddCorpseToPool(avatarPool);
              } else {
                avatarPool = avatarManager_.defaultAvatarPool;
              }
            }
            // An empty default pool gets its models back from its corpses before Get is called.
            if (avatarPool == avatarManager_.defaultAvatarPool && avatarPool.Count == 0) {
              avatarManager_.AddCorpseToPool(avatarPool);
            }
            
            avatarPoolItem = avatarPool.Get();
            avatarGameObject = avatarPoolItem.avatarGameObject;
            avatarDescription = avatarPoolItem.avatarDescription;
            avatarDescription.isEnemy = !(avatar.team == gameMatch.localTeamID);
          }
          // Filled on both branches. isLocalAvatar is what RemoveAvatar later uses to choose
          // between first- and third-person death.
          avatarDescription.team = avatar.team;
          avatarDescription.clientID = avatar.client;
          avatarDescription.id = avatarId;
          avatarDescription.isLocalAvatar = avatarId == currentMatch.localAvatarID;

          avatarGameObject.transform.position = transformation.position.ToUnity();
          // The local spawn sets input yaw from the spawn rotation and levels the pitch, and hides
          // the kill message except in replays. It then moves the audio listener to the rig's
          // camera, removes any death camera, and swaps the scene camera for the rig. The id was
          // set above, before enabling, because SetLocalAvatarEnabled does not set it.
          if (avatarId == currentMatch.localAvatarID) {
            var localInput = currentMatch.localInput;
            localInput.yaw = transformation.rotation.ToUnity().eulerAngles.y;
            localInput.yaw = Common.Utility.TruncateAngle(localInput.yaw);
            localInput.pitch = 0;
            if (!currentMatch.replayMode) {
              KillMessage.HideKillMessage();
            }
            AudioManager.ResetAudioListener();
            AudioManager.AttachAudioListener(avatarManager_.firstPersonCameraWithWeaponCamera.CameraRootObject);
            if (avatarManager_.deathCamera != null) {
              UnityEngine.Object.Destroy(avatarManager_.deathCamera);
              avatarManager_.deathCamera = null;
            }
            avatarManager_.SetSceneCameraEnabled(false);
            avatarManager_.SetLocalAvatarEnabled(true);
          } else {
            // Remote avatars take the state's rotation directly, whereas the local avatar's
            // rotation goes through input yaw.
            avatarGameObject.transform.rotation = transformation.rotation.ToUnity();
            avatarPoolItem.skinAnimationLoader.SetAvatar(avatarDescription);
            avatarPoolItem.playerSoundController.enabled = true;
            // Registered so the animation manager drives this model; ThirdPersonDeath unregisters
            // it.
            GameMatch.instance.GetManager<CharacterAnimationManager>().RegisterCharacter(avatarPoolItem.characterAnimationController);
            avatarDescription.nickAbove.avatarDescription = avatarDescription;
            avatarDescription.isAlive = true;
            avatarDescription.enabled = true;
          }

          // Adding the handle makes the next comparison treat this avatar as present, so it is not
          // reported as added again.
          avatarManager_.handles.avatarTable.Add(avatarId, new AvatarDescriptionHandle { avatarDescription = avatarDescription });
        });

        // Runs over every equipped item, not just those of added avatars. It gathers equipment for
        // avatars recorded above, then rebuilds the local avatar's weapons.
        itemsQuery.Exec(avatarManager, gameStateTables, gameStateTables, gameMatch.gamestate.items, (AvatarManager avatarManager_, ulong equippedItemId, ref EquippedItem equippedItem, ulong avatarId, ref Avatar avatar, ulong itemId, ref Item item) => {
          var currentMatch = GameMatch.instance;

          ItemInfo itemInfo;
          if (avatarManager_.itemInfoForPool.TryGetValue(avatarId, out itemInfo)) {
            // Primary and secondary weapons go to weapons, face and torso items to clothes, and a
            // head item becomes the hat. Other slots are ignored.
            if (equippedItem.slot == EquipmentSlot.PrimaryWeapon || equippedItem.slot == EquipmentSlot.SecondaryWeapon) {
              itemInfo.weapons.Add(new KeyValuePair<ulong, string>(itemId, item.name));
            } else if (equippedItem.slot == EquipmentSlot.Face || equippedItem.slot == EquipmentSlot.Torso) {
              itemInfo.clothes.Add(item.name);
            } else if (equippedItem.slot == EquipmentSlot.Head) {
              itemInfo.hat = item.name;
            }
          }

          // Only the local avatar gets first-person weapon components.
          if (avatarId != currentMatch.localAvatarID) {
            return;
          }

          var currentAvatarWeaponId = currentMatch.gamestate.tables.currentWeapon.GetCopy(avatarId).weapon;
          if (equippedItem.slot == EquipmentSlot.PrimaryWeapon) {
            // Work is skipped when the slot already holds this item id, so repeated passes leave
            // an unchanged weapon alone.
            if (avatarManager_.firstPersonPrimaryWeaponDescription.id != itemId) {
              // A nonzero id means a weapon was set up earlier. Its description, loader and
              // recorded mod components are destroyed and fresh ones added. An id of 0 means the
              // components from CreateLocalAvatar are unused and are filled in place.
              if (avatarManager_.firstPersonPrimaryWeaponDescription.id != 0) {
                UnityEngine.Object.Destroy(avatarManager_.firstPersonPrimaryWeaponDescription);
                UnityEngine.Object.Destroy(avatarManager_.firstPersonPrimaryWeaponLoader);
                foreach (var primaryModComponent in avatarManager_.firstPersonPrimaryModComponents) {
                  UnityEngine.Object.Destroy(primaryModComponent);
                }
                avatarManager_.firstPersonPrimaryModComponents.Clear();
                avatarManager_.firstPersonPrimaryWeaponDescription = avatarManager_.firstPersonAvatar.AddComponent<WeaponDescription>();
                avatarManager_.firstPersonPrimaryWeaponLoader = avatarManager_.firstPersonAvatar.AddComponent<FirstPersonWeaponLoader>();
              }
              avatarManager_.firstPersonPrimaryWeaponDescription.id = itemId;
              avatarManager_.firstPersonPrimaryWeaponLoader.HandsName = "default";
              // Only the weapon the avatar currently holds drives the hand animation and the aim
              // controller.
              if (equippedItemId == currentAvatarWeaponId) {
                avatarManager_.firstPersonWeaponAnimationController.SetWeaponLoader(avatarManager_.firstPersonPrimaryWeaponLoader);
                avatarManager_.firstPersonCameraAimController.weaponLoader = avatarManager_.firstPersonPrimaryWeaponLoader;
              }
              avatarManager_.firstPersonPrimaryWeaponDescription.weaponLoader = avatarManager_.firstPersonPrimaryWeaponLoader;
              avatarManager_.firstPersonPrimaryWeaponDescription.weaponLoader.ItemName = item.name;
              // Mods load after ItemName is set, since the mod processor looks up defaults by
              // weaponLoader.ItemName.
              avatarManager_.weaponModLoadAction(currentMatch, avatarManager_.firstPersonPrimaryWeaponDescription, avatarId);
              var primaryShotEffectLoader = avatarManager_.firstPersonAvatar.AddComponent<WeaponShotEffectPoolLoader>();
              primaryShotEffectLoader.weaponLoader = avatarManager_.firstPersonPrimaryWeaponDescription.weaponLoader;
              avatarManager_.firstPersonPrimaryModComponents.Add(primaryShotEffectLoader);
              // The shot-effect loader and mod components are kept in this list so that the next
              // weapon swap destroys them.
              RecordModComponents(avatarManager_.firstPersonPrimaryWeaponDescription, avatarManager_.firstPersonPrimaryModComponents);
            }
          } else if (equippedItem.slot == EquipmentSlot.SecondaryWeapon) {
              // Same steps as the primary slot, applied to the secondary weapon's components and
              // list.
              if (avatarManager_.firstPersonSecondaryWeaponDescription.id != itemId) {
                if (avatarManager_.firstPersonSecondaryWeaponDescription.id != 0) {
                  UnityEngine.Object.Destroy(avatarManager_.firstPersonSecondaryWeaponDescription);
                  UnityEngine.Object.Destroy(avatarManager_.firstPersonSecondaryWeaponLoader);
                  foreach (var secondaryModComponent in avatarManager_.firstPersonSecondaryModComponents) {
                    UnityEngine.Object.Destroy(secondaryModComponent);
                  }
                  avatarManager_.firstPersonSecondaryModComponents.Clear();
                  avatarManager_.firstPersonSecondaryWeaponDescription = avatarManager_.firstPersonAvatar.AddComponent<WeaponDescription>();
                  avatarManager_.firstPersonSecondaryWeaponLoader = avatarManager_.firstPersonAvatar.AddComponent<FirstPersonWeaponLoader>();
                }
                avatarManager_.firstPersonSecondaryWeaponDescription.id = itemId;
                avatarManager_.firstPersonSecondaryWeaponLoader.HandsName = "default";
                if (equippedItemId == currentAvatarWeaponId) {
                  avatarManager_.firstPersonWeaponAnimationController.SetWeaponLoader(avatarManager_.firstPersonSecondaryWeaponLoader);
                  avatarManager_.firstPersonCameraAimController.weaponLoader = avatarManager_.firstPersonSecondaryWeaponLoader;
                }
                avatarManager_.firstPersonSecondaryWeaponDescription.weaponLoader = avatarManager_.firstPersonSecondaryWeaponLoader;
                avatarManager_.firstPersonSecondaryWeaponDescription.weaponLoader.ItemName = item.name;
                avatarManager_.weaponModLoadAction(currentMatch, avatarManager_.firstPersonSecondaryWeaponDescription, avatarId);
                var secondaryShotEffectLoader = avatarManager_.firstPersonAvatar.AddComponent<WeaponShotEffectPoolLoader>();
                secondaryShotEffectLoader.weaponLoader = avatarManager_.firstPersonSecondaryWeaponDescription.weaponLoader;
                avatarManager_.firstPersonSecondaryModComponents.Add(secondaryShotEffectLoader);
                RecordModComponents(avatarManager_.firstPersonSecondaryWeaponDescription, avatarManager_.firstPersonSecondaryModComponents);
              }
            }
        });

        // Builds one single-model pool per loadout gathered this frame; a loadout shared by several
        // avatars gathered in the same frame gets only one pool.
        foreach (var keyValue in itemInfoForPool) {
          // Existing pools are kept, so a loadout's pool is built only once while it exists.
          if (!loadoutAvatarPools.ContainsKey(keyValue.Value.loadout)) {
            loadoutAvatarPools.Add(keyValue.Value.loadout, new AvatarPool(1, keyValue.Value.clothes.ToArray(), keyValue.Value.hat, keyValue.Value.weapons.ToArray(), false, false));
          }
        }
        // Cleared so the next frame gathers only avatars added then.
        itemInfoForPool.Clear();
      };
    }

    public static string AvatarHeadBonePath = "Bip01 Head";
    /// <summary>
    /// Diffs avatarTable against the state's avatar table. Each handle whose avatar left the state
    /// goes through a non-forced death, so a corpse can be shown if the state has one. Its handle
    /// is then removed, and the commit happens right away when anything was deleted.
    /// </summary>
    private Action MakeProcessorUpdateAvatars(QueryExecutor queryExecutor) {
      var queryDel = new Query().Join<CompareTables>().Components<CompareComponent>(ts => ts.deleted)
                                .Join<Handles>().Components<AvatarDescriptionHandle>(ts => ts.avatarTable)
                                .Prepare(queryExecutor);
      return () => {
        gameMatch.gamestate.comparer.Compare(handles.avatarTable, gameMatch.gamestate.tables.avatar, false);
        if (!gameMatch.gamestate.comparer.tables.deleted.Empty()) {
          var deleter = handles.GetDeferredDeleter(handles.avatarTable);
          // No context object is needed because the callback uses the manager's fields directly,
          // so null is passed.
          queryDel.Exec((GameState)null, gameMatch.gamestate.comparer.tables, handles, (GameState gs, ulong delId, ref CompareComponent del, ulong handleId, ref AvatarDescriptionHandle handle) => {
            RemoveAvatar(handle.avatarDescription, false);
            deleter.Delete(handleId);
          });
          handles.Commit();
        }
      };
    }

    /// <summary>
    /// Forced removal: no corpse is kept, and the handle is deleted at once rather than deferred.
    /// Unknown ids are ignored.
    /// </summary>
    public void RemoveAvatar(ulong avatarId) {
      var avatarDescription = GetAvatarDescription(avatarId);
      if (avatarDescription != null) {
        RemoveAvatar(avatarDescription, true);
        handles.avatarTable.Delete(avatarId);
      }
    }

    /// <summary>
    /// force makes either death path skip the corpse even when the state holds one.
    /// </summary>
    private void RemoveAvatar(AvatarDescription avatarDescription, bool force) {
      if (avatarDescription.isLocalAvatar) {
        FirstPersonDeath(avatarDescription, force);
      } else {
        ThirdPersonDeath(avatarDescription, force);
      }
    }

    /// <summary>
    /// The local rig is checked first, so an argument of 0 matches it while no local avatar is
    /// alive, because its id is then 0. Other ids are looked up in avatarTable, giving null when
    /// absent.
    /// </summary>
    public AvatarDescription GetAvatarDescription(ulong avatarId) {
      if (avatarId == firstPersonAvatarDescription.id) {
        return firstPersonAvatarDescription;
      }

      AvatarDescriptionHandle handle;
      if (handles.avatarTable.TryGetCopy(avatarId, out handle)) {
        return handle.avatarDescription;
      }
      return null;
    }

    /// <summary>
    /// Removes every corpse handle regardless of the game state.
    /// </summary>
    public void ForceDeleteCorpses() {
      forceDeleteCorpses();
    }

    /// <summary>
    /// Diffs corpseTable against the state's corpse table. Corpses gone from the state have their
    /// model returned to its pool, or destroyed if unpooled. Handle deletions are deferred and take
    /// effect at a later Commit.
    /// </summary>
    private Action MakeProcessorDeleteCorpses(QueryExecutor queryExecutor) {
      var queryDel = new Query().Join<CompareTables>().Components<CompareComponent>(ts => ts.deleted)
                                .Join<Handles>().Components<CorpseHandle>(ts => ts.corpseTable)
                                .Prepare(queryExecutor);

      return () => {
        gameMatch.gamestate.comparer.Compare(handles.corpseTable, gameMatch.gamestate.tables.corpse, false);
        if (gameMatch.gamestate.comparer.tables.deleted.count != 0) {
          var deleter = handles.GetDeferredDeleter(handles.corpseTable);
          queryDel.Exec(deleter, gameMatch.gamestate.comparer.tables, handles, (DeferredDeleter deleter2, ulong delId, ref CompareComponent del, ulong corpseId, ref CorpseHandle handle) => {
            deleter2.Delete(corpseId);

            var avatarPoolItem = handle.avatarPoolItem;
            if (avatarPoolItem != null) {
              avatarPoolItem.pool.Put(avatarPoolItem);
              // Clearing the marker stops the next local spawn from reclaiming a corpse that is
              // already back in the pool.
              if (firstPersonAvatarCorpsePool == avatarPoolItem.pool) {
                firstPersonAvatarCorpsePool = null;
              }
            } else {
              UnityEngine.Object.Destroy(handle.avatarObject);
            }
          });
        }
      };
    }

    /// <summary>
    /// Unlike the diff-based step, this finds the pool through the object's AvatarPoolInfo
    /// component rather than the stored pool item. It also commits immediately.
    /// </summary>
    private Action MakeProcessorForceDeleteCorpses(QueryExecutor queryExecutor) {
      var queryDel = new Query().Join<Handles>().Components<CorpseHandle>(ts => ts.corpseTable).Prepare(queryExecutor);

      return () => {
        var deleter = handles.GetDeferredDeleter(handles.corpseTable);
        queryDel.Exec((GameState)null, handles, (GameState gs, ulong corpseId, ref CorpseHandle handle) => {
          deleter.Delete(corpseId);
          var avatarPoolInfo = handle.avatarObject.GetComponent<AvatarPoolInfo>();
          if (avatarPoolInfo != null) {
            avatarPoolInfo.avatarPoolItem.pool.Put(avatarPoolInfo.avatarPoolItem);
             if (firstPersonAvatarCorpsePool == avatarPoolInfo.avatarPoolItem.pool) {
               firstPersonAvatarCorpsePool = null;
             }
          } else {
            UnityEngine.Object.Destroy(handle.avatarObject);
          }
        });
        handles.Commit();
      };
    }

    /// <summary>
    /// Toggles the whole GameObject, not just the Camera component.
    /// </summary>
    private void SetSceneCameraEnabled(bool enabled) {
      cameraInScene.gameObject.SetActive(enabled);
    }

    /// <summary>
    /// Turns off the scene, death and rig cameras and sets cameraDisabled. Nothing in this class
    /// turns them back on or clears the flag.
    /// </summary>
    public void DisableCamera() {
      cameraInScene.enabled = false;
      if (deathCamera != null) {
        deathCamera.GetComponent<FirstPersonCamera>().WorldCamera.enabled = false;
      }
      firstPersonCameraWithWeaponCamera.WorldCamera.enabled = false;
      cameraDisabled = true;
    }

    /// <summary>
    /// Three outcomes. With no corpse in the state, in replay mode, or when forced, it plays the
    /// death sound and returns to the scene camera without a corpse model. A ZombieQte corpse is
    /// handled separately below. Otherwise a pooled model becomes the corpse and a death camera
    /// takes over from the rig.
    /// </summary>
    private void FirstPersonDeath(AvatarDescription avatarDescription, bool force) {
      if ((!gameMatch.gamestate.tables.corpse.Exists(avatarDescription.id) || gameMatch.replayMode) || force) {
        firstPersonPlayerSoundController.PlayDeathSound();
        AudioManager.ResetAudioListener();
        SetSceneCameraEnabled(true);
        AudioManager.AttachAudioListener(cameraInScene.gameObject);
        SetLocalAvatarEnabled(false);
        return;
      }
      var corpse = gameMatch.gamestate.tables.corpse.GetCopy(avatarDescription.id);
      // During an active QTE, disabling the rig is deferred to the QTE's cleanup so the sequence
      // can finish. Without one, it returns to the scene camera at once.
      if (corpse.dmgType == DamageType.ZombieQte) {
        var qteController = avatarDescription.gameObject.GetComponent<QteController>();
        if (qteController != null && qteController.CurrentQteState != QteController.QteState.Inactive) {
          firstPersonPlayerSoundController.PlayDeathSound();
          qteController.SetCleanupAction(() => SetLocalAvatarEnabled(false));
          return;
        }
        AudioManager.ResetAudioListener();
        SetSceneCameraEnabled(true);
        AudioManager.AttachAudioListener(cameraInScene.gameObject);
        SetLocalAvatarEnabled(false);
        return;
      }

      // Same pool choice as on spawn, keyed by the loadout the local avatar spawned with.
      AvatarPool pool;
      if (!loadoutAvatarPools.TryGetValue(firstPersonAvatarLoadout, out pool)) {
        pool = defaultAvatarPool;
      } else if (!pool.Ready) {
        if (pool.Count == 0) {
          AddCorpseToPool(pool);
        } else {
          pool = defaultAvatarPool;
        }
      }
      if (pool == defaultAvatarPool && pool.Count == 0) {
        AddCorpseToPool(pool);
      }

      var avatarPoolItem = pool.Get();
      var avatarCorpse = avatarPoolItem.avatarGameObject;
      // Keyed by the avatar id, which is also the corpse id here, so deleteCorpses returns this
      // model when the state drops the corpse.
      handles.corpseTable.Add(avatarDescription.id, new CorpseHandle { avatarObject = avatarCorpse, avatarPoolItem = avatarPoolItem });
      
      var skinAnimationLoader = avatarPoolItem.skinAnimationLoader;
      if (skinAnimationLoader != null) {
        skinAnimationLoader.Animator.SetTrigger("death");
      }
      firstPersonPlayerSoundController.PlayDeathSound();

      // The death camera starts at the rig camera's position and rotation, is told the killer id,
      // and receives the audio listener after the listener is reset.
      deathCamera = new GameObject("Death Camera");
      AudioManager.ResetAudioListener();
      deathCamera.AddComponent<FirstPersonCamera>();
      var deathCameraAnimator = deathCamera.AddComponent<DeathCameraAnimator>();
      deathCameraAnimator.avatarManager = this;
      deathCameraAnimator.killerId = killerId;
      deathCameraAnimator.deathPosition = firstPersonCameraWithWeaponCamera.WorldCamera.transform.position;
      AudioManager.AttachAudioListener(deathCamera);
      deathCamera.transform.position = firstPersonCameraWithWeaponCamera.WorldCamera.transform.position;
      deathCamera.transform.rotation = firstPersonCameraWithWeaponCamera.WorldCamera.transform.rotation;

      // The corpse model is placed at the rig's root transform, not at the camera.
      avatarCorpse.transform.position = avatarDescription.transform.position;
      avatarCorpse.transform.rotation = avatarDescription.transform.rotation;

      // Lets the next local spawn return this corpse model to its pool.
      firstPersonAvatarCorpsePool = pool;
      // Disabling also zeroes the rig's id, so the Local* properties return null until the next
      // spawn.
      SetLocalAvatarEnabled(false);
    }

    public void SetKillerId(ulong id) {
      killerId = id;
    }

    /// <summary>
    /// Collects the mod components the mod processor attached, skipping any that were not created,
    /// so that a later weapon swap can destroy them.
    /// </summary>
    private static void RecordModComponents(WeaponDescription description, List<Component> components) {
      if (description.weaponModSlotList != null) {
        components.Add(description.weaponModSlotList);
      }
      if (description.weaponModLoaders != null) {
        components.AddRange(description.weaponModLoaders);
      }
      if (description.weaponModApplier != null) {
        components.Add(description.weaponModApplier);
      }
    }

    /// <summary>
    /// When the state has a corpse and the call is not forced, the avatar's own object stays in
    /// place as the corpse: ragdoll plus death animation, or the "qte_lose" animation for a
    /// ZombieQte kill. Otherwise the model goes straight back to its pool, or is destroyed if it
    /// came from none.
    /// </summary>
    private void ThirdPersonDeath(AvatarDescription avatarDescription, bool force) {
      var avatarPoolInfo = avatarDescription.gameObject.GetComponent<AvatarPoolInfo>();
      if (gameMatch.gamestate.tables.corpse.Exists(avatarDescription.id) && !force) {
        avatarPoolInfo.avatarPoolItem.playerSoundController.PlayDeathSound();
        var corpse = gameMatch.gamestate.tables.corpse.GetCopy(avatarDescription.id);
        var skinAnimationLoader = avatarPoolInfo.avatarPoolItem.skinAnimationLoader;
        if (skinAnimationLoader != null) {
          if (corpse.dmgType != DamageType.ZombieQte) {
            skinAnimationLoader.RagdollEnabled = true;
            skinAnimationLoader.Animator.SetTrigger("death");
          } else {
            skinAnimationLoader.Animator.SetTrigger("qte_lose");
          }
        }
        // IK is switched off on every weapon. Only the enabled, visible weapon is turned into a
        // ragdoll.
        foreach (var inventoryComponent in avatarDescription.gameObject.GetComponents<WeaponDescription>()) {
          inventoryComponent.weaponLoader.IkActive = false;
          if (inventoryComponent.WeaponEnabled) {
            inventoryComponent.weaponLoader.SetRagdollEnabled(true);
          }
        }
        // The corpse handle keeps the pool item, so deleteCorpses can later return this model to
        // its pool.
        var avatarPoolItem = avatarPoolInfo.avatarPoolItem;
        avatarPoolItem.playerSoundController.enabled = false;
        GameMatch.instance.GetManager<CharacterAnimationManager>().UnregisterCharacter(avatarPoolItem.characterAnimationController);
        avatarDescription.enabled = false;
        avatarDescription.isAlive = false;
        handles.corpseTable.Add(avatarDescription.id, new CorpseHandle { avatarObject = avatarDescription.gameObject, avatarPoolItem = avatarPoolItem });
      } else {
        if (avatarPoolInfo != null) {
          avatarPoolInfo.avatarPoolItem.playerSoundController.enabled = false;
          GameMatch.instance.GetManager<CharacterAnimationManager>().UnregisterCharacter(avatarPoolInfo.avatarPoolItem.characterAnimationController);
          avatarDescription.isAlive = false;
          avatarDescription.enabled = false;
          avatarPoolInfo.avatarPoolItem.pool.Put(avatarPoolInfo.avatarPoolItem);
        } else {
          UnityEngine.Object.Destroy(avatarDescription.gameObject);
        }
      }
    }

    /// <summary>
    /// Builds the first-person rig from scratch, destroying any previous one. Knife and grenade
    /// hand items get default names. The rig ends disabled with id 0 until the local avatar spawns.
    /// </summary>
    public void CreateLocalAvatar() {
      if (firstPersonAvatar != null) {
        UnityEngine.Object.Destroy(firstPersonAvatar);
      }
      
      firstPersonAvatar = new GameObject("LocalAvatar");
      firstPersonAvatarDescription = firstPersonAvatar.AddComponent<AvatarDescription>();
      firstPersonCameraWithWeaponCamera = firstPersonAvatar.AddComponent<FirstPersonCameraWithWeaponCamera>();
      firstPersonPlayerSoundController = firstPersonAvatar.AddComponent<FirstPersonPlayerSoundController>();

      firstPersonHandsItemSkeletonLoader = firstPersonAvatar.AddComponent<HandsItemSkeletonLoader>();
      firstPersonHandsItemSkeletonLoader.GetHandsItemAnimationClipLoader(ItemAnimationClipType.Knife).ItemName = "item_knife_default";
      firstPersonHandsItemSkeletonLoader.GetHandsItemAnimationClipLoader(ItemAnimationClipType.Grenade).ItemName = "item_grenade_default";
      firstPersonHandsItemSkeletonLoader.GetHandsItemModelLoader(ItemAnimationClipType.Knife).ItemName = "item_knife_default";
      firstPersonHandsItemSkeletonLoader.GetHandsItemModelLoader(ItemAnimationClipType.Grenade).ItemName = "item_grenade_default";
      firstPersonHandsItemAnimationController = firstPersonAvatar.AddComponent<FirstPersonHandsItemAnimationController>();
      firstPersonHandsItemAnimationController.SetSkeletonLoader(firstPersonHandsItemSkeletonLoader);

      // These are the components that the add step fills in, or destroys and replaces, when the
      // local avatar's weapons change.
      firstPersonPrimaryWeaponDescription = firstPersonAvatar.AddComponent<WeaponDescription>();
      firstPersonPrimaryWeaponLoader = firstPersonAvatar.AddComponent<FirstPersonWeaponLoader>();
      firstPersonSecondaryWeaponDescription = firstPersonAvatar.AddComponent<WeaponDescription>();
      firstPersonSecondaryWeaponLoader = firstPersonAvatar.AddComponent<FirstPersonWeaponLoader>();
      firstPersonWeaponAnimationController = firstPersonAvatar.AddComponent<FirstPersonWeaponAnimationController>();
      firstPersonCameraAimController = firstPersonAvatar.AddComponent<CameraAimController>();

      firstPersonBleedEffect = firstPersonCameraWithWeaponCamera.WorldCameraObject.AddComponent<BleedEffect>();

      firstPersonCameraWithWeaponCamera.WorldCameraObject.AddComponent<GraphicsDebugTimer>();
      firstPersonPrimaryModComponents = new List<Component>();
      firstPersonSecondaryModComponents = new List<Component>();
      firstPersonHandsItemSkeletonLoader.HandsName = "default";
      firstPersonHandsItemSkeletonLoader.ItemName = "item_knife_default";
      firstPersonQteController = firstPersonAvatar.AddComponent<QteController>();
      SetLocalAvatarEnabled(false);
    }

    /// <summary>
    /// Toggles every rig component together. Disabling moves the weapon root 200 units down and
    /// zeroes the id, which is what the Local* properties and GetAvatarDescription check. Enabling
    /// does not set an id, so callers assign it first.
    /// </summary>
    private void SetLocalAvatarEnabled(bool enabled) {
      firstPersonAvatarDescription.enabled = enabled;
      firstPersonCameraWithWeaponCamera.enabled = enabled;
      firstPersonPlayerSoundController.enabled = enabled;
      firstPersonHandsItemSkeletonLoader.enabled = enabled;
      firstPersonHandsItemAnimationController.enabled = enabled;
      firstPersonPrimaryWeaponDescription.enabled = enabled;
      firstPersonPrimaryWeaponLoader.enabled = enabled;
      firstPersonSecondaryWeaponDescription.enabled = enabled;
      firstPersonSecondaryWeaponLoader.enabled = enabled;
      firstPersonWeaponAnimationController.enabled = enabled;
      firstPersonCameraAimController.enabled = enabled;
      firstPersonCameraWithWeaponCamera.WorldCameraObject.SetActive(enabled);
      if (!enabled) {
        firstPersonCameraWithWeaponCamera.WeaponMainRootObject.transform.localPosition = new Vector3(0, -200, 0);
        firstPersonAvatarDescription.id = 0;
      } else {
        firstPersonCameraWithWeaponCamera.WeaponMainRootObject.transform.localPosition = Vector3.zero;
        firstPersonCameraWithWeaponCamera.AttachCamera();
      }
    }

    /// <summary>
    /// Example: primary id 11, secondary id 22, currently on primary. A call with 22 disables the
    /// primary and picks the secondary, which was disabled, then enables it and rewires animation
    /// and aim. Calling with 22 again picks nothing because it is already enabled, so there is no
    /// rewiring. An id matching neither slot disables both. With hideWeapon true, both weapons stay
    /// hidden, but a newly picked weapon is still wired in.
    /// </summary>
    public void SetLocalAvatarCurrentWeapon(ulong itemId, bool hideWeapon) {
      WeaponDescription description = null;
      var isPrimaryWeapon = firstPersonPrimaryWeaponDescription.id == itemId;

      if (!firstPersonPrimaryWeaponDescription.WeaponEnabled && isPrimaryWeapon) {
        description = firstPersonPrimaryWeaponDescription;
      }
      firstPersonPrimaryWeaponDescription.WeaponEnabled = isPrimaryWeapon && !hideWeapon;

      var isSecondaryWeapon = firstPersonSecondaryWeaponDescription.id == itemId;

      if (!firstPersonSecondaryWeaponDescription.WeaponEnabled && isSecondaryWeapon) {
        description = firstPersonSecondaryWeaponDescription;
      }
      firstPersonSecondaryWeaponDescription.WeaponEnabled = isSecondaryWeapon && !hideWeapon;

      if (description == null) {
        return;
      }
      firstPersonWeaponAnimationController.SetWeaponLoader(description.weaponLoader);
      firstPersonCameraAimController.weaponLoader = description.weaponLoader;
    }
  }
}
