/*
 * Keeps a pool of pre-built third-person avatar GameObjects, each carrying skin, knife, clothes,
 * an optional hat and weapon loaders, plus HUD nick and death-marker overlays. The constructor
 * builds initialSize items. Instantiate ends in Put, so new items are parked the same way as
 * returned ones. Get takes the front item and makes it visible and animated again. Put disables
 * the avatar, parks it and adds it back at the front, so the most recently returned avatar is the
 * next one reused.
 */
using System.Collections.Generic;

using UnityEngine;

using GameClient;
using GameClient.Inventory.Controllers;
using GameClient.Inventory.Loaders;
using GameClient.Managers;
using GameClient.Managers.Game;
using GameClient.Player;
using GameClient.Storage;
using GameClient.UI.HUD;

namespace GameClient.Pools {
	public class AvatarPool {
        /// <summary>
        /// Item names and weapon id/name pairs shared by every avatar this pool builds; they are
        /// read on each Instantiate, including the fallback one in Get.
        /// </summary>
        readonly string[] clothes;
        readonly string hat;
        readonly KeyValuePair<ulong, string>[] weapons;
        readonly bool loadWeaponMods;
        readonly bool isDefaultAvatar;

		CharacterAnimationManager characterAnimationManager;

		public int Count { get { return items.Count; } }

		/// <summary>
		/// Judges readiness from the front item only, the one Get returns next. It is false on an
		/// empty pool, while any clothes or weapon loader has no result yet, or while any weapon
		/// mod loader is not both loaded and applied. The hat and skin loaders are not checked.
		/// </summary>
		public bool Ready {
			get {
				if (Count == 0) {
					return false;
				}
				AvatarItem item = items.First.Value;
				foreach (ThirdPersonClothesLoader tpc in item.clothesLoaders) {
					if (tpc.Clothes == null) {
						return false;
					}
				}
				foreach (ThirdPersonWeaponLoader wl in item.weaponLoaders) {
					if (wl.Weapon == null) {
						return false;
					}
				}
				foreach (WeaponModLoader wml in item.weaponModLoaders) {
					if (!wml.Loaded || !wml.Applied) {
						return false;
					}
				}
				return true;
			}
		}

		readonly LinkedList<AvatarItem> items = new LinkedList<AvatarItem>();

		public AvatarPool(int initialSize, string[] clothes, string hat, KeyValuePair<ulong, string>[] weapons, bool loadWeaponMods, bool isDefaultAvatar) {
			this.clothes = clothes;
			this.hat = hat;
			this.weapons = weapons;
			this.loadWeaponMods = loadWeaponMods;
			this.isDefaultAvatar = isDefaultAvatar;

			// Must be set before the loop below, because each Instantiate ends in Put, which uses
			// this manager.
			characterAnimationManager = GameMatch.instance.GetManager<CharacterAnimationManager>();

			for (int i = 0; i < initialSize; i++) {
				Instantiate();
			}
		}

		void Instantiate() {
			GameObject go = new GameObject("AvatarPoolObject");
			AvatarPoolInfo api = go.AddComponent<AvatarPoolInfo>();

			AvatarSkinAnimationLoader skinAnimationLoader = go.AddComponent<AvatarSkinAnimationLoader>();
			skinAnimationLoader.ItemName = "default";

		    // The knife loader is rooted at the child named by Config.ItemDummyObjectName, found
		    // by a recursive search of the new object; it is not stored in the AvatarItem.
		    HandsItemModelLoader knifeModelLoader = go.AddComponent<HandsItemModelLoader>();
		    knifeModelLoader.ItemRoot = Utility.FindChildRecursively(go.transform, Config.ItemDummyObjectName);
		    knifeModelLoader.ItemName = "item_knife_default";

            List<ThirdPersonClothesLoader> clothesLoaders = new List<ThirdPersonClothesLoader>(clothes.Length);
			// One clothes loader per configured item name; on non-default avatars it is marked
			// delayed, as are the hat and weapon loaders below.
			foreach (string outfit in clothes) {
				ThirdPersonClothesLoader loader = go.AddComponent<ThirdPersonClothesLoader>();
				loader.delayed = !isDefaultAvatar;
				loader.ItemName = outfit;
				clothesLoaders.Add(loader);
			}

			ThirdPersonHatLoader hatLoader = null;
            if (hat != null) {
                ThirdPersonHatLoader loader = go.AddComponent<ThirdPersonHatLoader>();
                loader.delayed = !isDefaultAvatar;
                loader.ItemName = hat;
                hatLoader = loader;
            }

			AvatarDescription avatarDescription = go.AddComponent<AvatarDescription>();
			avatarDescription.nickAbove = AddNickAbove();
			avatarDescription.deathMarker = AddDeathMarker();

			List<ThirdPersonWeaponLoader> weaponLoaders = new List<ThirdPersonWeaponLoader>(weapons.Length);
			// The key becomes the description id and the value the model name; the description,
			// its loader and a shot-effect pool loader are wired together, then the weapon starts
			// disabled.
			foreach (KeyValuePair<ulong, string> weapon in weapons) {
				WeaponDescription avatarWeaponDescription = go.AddComponent<WeaponDescription>();
				avatarWeaponDescription.id = weapon.Key;
				avatarDescription.weaponDescriptions.Add(avatarWeaponDescription);

				ThirdPersonWeaponLoader loader = go.AddComponent<ThirdPersonWeaponLoader>();
				loader.delayed = !isDefaultAvatar;
				avatarWeaponDescription.weaponLoader = loader;
				loader.ItemName = weapon.Value;
				weaponLoaders.Add(loader);
				
				WeaponShotEffectPoolLoader wspl = go.AddComponent<WeaponShotEffectPoolLoader>();
				wspl.weaponLoader = loader;

				if (loadWeaponMods) {
					GameMatch.instance.GetAvatarManager().LoadWeaponMods(avatarWeaponDescription, 0UL);
				}

				avatarWeaponDescription.WeaponEnabled = false;
			}

			CharacterAnimationController characterAnimationController = go.AddComponent<CharacterAnimationController>();
			characterAnimationController.enabled = false;

			PlayerSoundController playerSoundController = go.AddComponent<PlayerSoundController>();
			playerSoundController.enabled = false;
			
			go.layer = 11;
			avatarDescription.isAlive = false;
			avatarDescription.HeadBone = Utility.FindChildRecursively(go.transform, AvatarManager.AvatarHeadBonePath);
			avatarDescription.isDefault = isDefaultAvatar;

			AvatarItem item = new AvatarItem {
				pool = this,
				avatarGameObject = go,
				skinAnimationLoader = skinAnimationLoader,
				avatarDescription = avatarDescription,
				characterAnimationController = characterAnimationController,
				playerSoundController = playerSoundController,
				clothesLoaders = clothesLoaders.ToArray(),
				weaponLoaders = weaponLoaders.ToArray(),
				weaponModLoaders = go.GetComponents<WeaponModLoader>(),
				hatLoader = hatLoader
			};
			api.avatarPoolItem = item;

			Put(item);
		}

		/// <summary>
		/// SetParent keeps world placement, so local position, rotation and scale are reset
		/// afterwards to sit at the overlay origin at unit scale, and the instance starts inactive.
		/// A missing prefab is logged as fatal and yields null.
		/// </summary>
		public NickAbove AddNickAbove() {
			// Load the template
			NickAbove mapClicksImagePrototype = UnityEngine.Resources.Load<NickAbove>("Prefabs/UI/HUD/NickAbove");
			if (mapClicksImagePrototype != null) {
				// Instantiate template in the scene.
				NickAbove mapClicksImageInstance = (NickAbove) UnityEngine.Object.Instantiate(mapClicksImagePrototype, Vector3.zero, Quaternion.identity);
				RectTransform rt = mapClicksImageInstance.GetComponent<RectTransform>();
				rt.SetParent(GuiManager.GameOverlayParent);

				rt.localPosition = Vector3.zero;
				rt.localRotation = Quaternion.identity;
				rt.localScale = Vector3.one;
				mapClicksImageInstance.gameObject.SetActive(false);

				return mapClicksImageInstance;
			}
            string error = string.Format("Cannot load NickAbove prefab! Resource path: '{0}' ", "Prefabs/UI/HUD/NickAbove"); 
            GameMatch.Log.Fatal(global::Common.Debug.LogTag.ResourceLoading, error);
            return null;
        }

		/// <summary>
		/// Same steps as AddNickAbove for the DeathMarker prefab, except that a missing prefab
		/// returns null without logging.
		/// </summary>
		public DeathMarker AddDeathMarker() {
			DeathMarker deathBulletPrototype = UnityEngine.Resources.Load<DeathMarker>("Prefabs/UI/HUD/DeathMarker");
			if (deathBulletPrototype != null) {
				DeathMarker deathBulletInstance = (DeathMarker)UnityEngine.Object.Instantiate(deathBulletPrototype, Vector3.zero, Quaternion.identity);
				RectTransform rt = deathBulletInstance.GetComponent<RectTransform>();
				rt.SetParent(GuiManager.GameOverlayParent);

				rt.localPosition = Vector3.zero;
				rt.localRotation = Quaternion.identity;
				rt.localScale = Vector3.one;
				deathBulletInstance.gameObject.SetActive(false);

				return deathBulletInstance;
			}
			return null;
		}

		/// <summary>
		/// An empty pool gets one new item, which Put places at the front, so the removal below
		/// finds a node; the item is then unhidden and its animator re-enabled and reset.
		/// </summary>
		public AvatarItem Get() {
			if (items.Count == 0) {
				UnityEngine.Debug.LogError("Avatar pool is empty! Instantiate new object!");
				Instantiate();
			}

			LinkedListNode<AvatarItem> node = items.First;
			items.RemoveFirst();

			AvatarItem item = node.Value;
		    item.avatarGameObject.hideFlags = HideFlags.None;
			item.skinAnimationLoader.RagdollEnabled = false;
			item.skinAnimationLoader.Animator.enabled = true;
			item.skinAnimationLoader.ResetAnimator();

		    return item;
		}

		public void Put(AvatarItem item) {
			foreach (WeaponDescription wd in item.avatarDescription.weaponDescriptions) {
				wd.WeaponEnabled = false;
			}
			item.playerSoundController.enabled = false;

			characterAnimationManager.UnregisterCharacter(item.characterAnimationController);
			item.avatarDescription.nickAbove.HideNick(); // hide nick on into pool
			item.avatarDescription.enabled = false;

			// Detached to the scene root, then the animator runs one zero-time update before being
			// disabled, so the parked avatar holds a freshly evaluated pose; it is moved to a
			// fixed parking position and hidden from the hierarchy until Get clears the flag.
			item.avatarGameObject.transform.parent = null;
			item.skinAnimationLoader.RagdollEnabled = false;
			item.skinAnimationLoader.Animator.enabled = true;
			item.skinAnimationLoader.Animator.Update(0);
			item.skinAnimationLoader.Animator.enabled = false;
			item.avatarGameObject.transform.position = new Vector3(0, -136, 0);

            item.avatarGameObject.hideFlags = HideFlags.HideInHierarchy;
            items.AddFirst(item);
		}

		/// <summary>
		/// Handle for one pooled avatar, giving direct access to the components Instantiate added;
		/// pool points back to the owner.
		/// </summary>
		public class AvatarItem {
			public AvatarPool pool;

            public GameObject avatarGameObject;
            public AvatarSkinAnimationLoader skinAnimationLoader;
		    public HandsItemModelLoader itemLoader;
			public CharacterAnimationController characterAnimationController;
			public PlayerSoundController playerSoundController;
			public AvatarDescription avatarDescription;
			public ThirdPersonClothesLoader[] clothesLoaders;
			public ThirdPersonWeaponLoader[] weaponLoaders;
			public WeaponModLoader[] weaponModLoaders;
			public ThirdPersonHatLoader hatLoader;
		}
	}
}
