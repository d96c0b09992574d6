/*
 * Builds the first-person hands rig. The skeleton prefab, named by the item, is loaded
 * asynchronously, instantiated under the camera's weapon sway object and driven by an
 * AnimatorOverrideController whose "Action" clip is swapped for each clip type. Awake creates one
 * clip loader and one model loader for every ItemAnimationClipType value, and HandsName loads a
 * hands mesh that is skinned onto the skeleton. The CreateItem and CreateHands coroutines poll
 * until their inputs exist. ResetAnimation, called by the child loaders as they finish, sets
 * AnimationsLoaded and applies the current clip only once the skeleton, animator, override
 * controller and every slot's clip and model are present.
 */
using GameClient.Inventory.Items;
using UnityEngine;
using GameClient.Managers.Game;

namespace GameClient.Inventory.Loaders
{
	public class HandsItemSkeletonLoader : ItemLoader
	{
        private string handsName;
        /// <summary>
        /// Each item name change increments this counter. A load callback compares its captured
        /// value against it, so only the latest request's skeleton is used.
        /// </summary>
        private int itemLoadRequest;
        public GameObject ItemRoot { get; protected set; }
        public Animator Animator { get; protected set; }
        public string HandsName
        {
            get
            {
                return handsName;
            }

            set
            {
                // Assigning the current name again is ignored, so the hands are not reloaded.
                if (handsName == value) return;

                handsName = value;
                HandsNameChanged();
            }
        }

        public bool AnimationsLoaded { get; protected set; }

        #region Variables
        protected AnimatorOverrideController animatorOverrideController;

        // Animation clip loaders
        protected HandsItemAnimationClipLoader[] animationClipLoaders;
        protected HandsItemModelLoader[] modelLoaders;

        /// <summary>
        /// Index of the slot whose clip and model are active. Until a clip is set it is the enum's
        /// default, 0.
        /// </summary>
        protected ItemAnimationClipType currentClipType;

        protected GameObject handsSkeletonPrefab;
        protected GameObject handsModelPrefab;
        // The first hands mesh merged onto the skeleton; it holds the others.
        protected GameObject handsMeshes;
        #endregion

        #region Loader
        private void Awake()
        {
            // Both arrays are sized by the number of enum names and indexed by (byte)type. The
            // enum values must therefore run from 0 to count-1; with three values, for example,
            // the indexes are 0, 1 and 2.
            int length = System.Enum.GetNames(typeof(ItemAnimationClipType)).Length;
            animationClipLoaders = new HandsItemAnimationClipLoader[length];
            modelLoaders = new HandsItemModelLoader[length];

            for (int i = 0; i < length; i++)
            {
                animationClipLoaders[i] = gameObject.AddComponent<HandsItemAnimationClipLoader>();
                animationClipLoaders[i].HandsItemSkeletonLoader = this;
                animationClipLoaders[i].Type = (ItemAnimationClipType)(byte)i;

                modelLoaders[i] = gameObject.AddComponent<HandsItemModelLoader>();
                modelLoaders[i].SkeletonLoader = this;
            }

            AnimationsLoaded = false;
        }

        protected override void ItemNameChanged()
        {
            // StopAllCoroutines cancels a running CreateItem and also any CreateHands on this
            // component.
            StopAllCoroutines();
            int request = ++itemLoadRequest;

			var path = Resources.ResourceUtility.GetPathForResource(GetResourceName(), Resources.ResourceType.Hands, Resources.ResourceFormat.Skeleton);

			GameClient.Loaders.ResourceLoader.LoadAsync(path, 
				(Object asset) =>
				{
					// The request number guards against stale callbacks: a skeleton that arrives
					// after a newer name change is dropped.
					if (request != itemLoadRequest) return;
					handsSkeletonPrefab = asset as GameObject;
					if (handsSkeletonPrefab == null)
					{
						string message = "Could not load item animation! File: \"" + GetResourceName() + "\". Use \"Asset Exporter\" for building valid AssetBundle!";
						ClientMonitor.logger.Fatal(Common.Debug.LogTag.Inventory, message);
						return;
					}

					StartCoroutine(CreateItem());
				});
        }

        #endregion

        #region Setters and Getters
        /// <summary>
        /// Indexed by (byte)type under the same 0..count-1 rule as Awake.
        /// </summary>
        public HandsItemAnimationClipLoader GetHandsItemAnimationClipLoader(ItemAnimationClipType type)
        {
            return animationClipLoaders[(byte)type];
        }

        public HandsItemModelLoader GetHandsItemModelLoader(ItemAnimationClipType type)
        {
            return modelLoaders[(byte)type];
        }

        public void ResetAnimation()
        {
            // The flag starts true and each failed check clears it and returns, so it ends true
            // only when everything listed is present.
            AnimationsLoaded = true;

            if (ItemRoot == null || Animator == null || animatorOverrideController == null)
            {
                AnimationsLoaded = false;
                return;
            }

            foreach (HandsItemAnimationClipLoader animationLoader in animationClipLoaders)
            {
                if (animationLoader.ItemAnimationClip == null)
                {
                    AnimationsLoaded = false;
                    return;
                }
            }

            foreach (HandsItemModelLoader modelLoader in modelLoaders)
            {
                if (modelLoader.ItemInstance == null)
                {
                    AnimationsLoaded = false;
                    return;
                }
            }

            if (AnimationsLoaded == true)
            {
                SetAnimationClip(currentClipType);
            }
        }

        /// <summary>
        /// Both the current slot's model and the new slot's model must exist, which ResetAnimation
        /// checks before calling this. Rebind makes the animator restart with the new "Action"
        /// clip.
        /// </summary>
        public void SetAnimationClip(ItemAnimationClipType type)
        {
            modelLoaders[(byte)currentClipType].ItemInstance.SetActive(false);
            currentClipType = type;
            animatorOverrideController["Action"] = animationClipLoaders[(byte)currentClipType].ItemAnimationClip;
            modelLoaders[(byte)currentClipType].ItemInstance.SetActive(true);
            Animator.Rebind();
        }

        private Player.FirstPersonCameraWithWeaponCamera GetFirstPersonCameraWithWeaponCameraComponent()
        {
            return GetComponent<Player.FirstPersonCameraWithWeaponCamera>();
        }
		#endregion

		#region Support
		/// <summary>
		/// Only the pending prefabs and coroutines are dropped; ItemRoot and the slot models stay.
		/// </summary>
		protected void Clear()
		{
			StopAllCoroutines();
			handsSkeletonPrefab = null;
			handsModelPrefab = null;
		}

		protected override void OnDestroy()
		{
			Clear();
		}

		/// <summary>
		/// The load callback starts CreateHands, which waits for a skeleton if none exists yet.
		/// </summary>
		private void HandsNameChanged()
		{
			handsModelPrefab = null;

			var path = Resources.ResourceUtility.GetPathForResource(handsName, Resources.ResourceType.Hands, Resources.ResourceFormat.Model);

			GameClient.Loaders.ResourceLoader.LoadAsync(path, 
				(Object asset) =>
				{
					handsModelPrefab = asset as GameObject;

					if(handsModelPrefab == null)
					{
						string message = "Could not load hands model! File: \"" + handsName + "\". Use \"Asset Exporter\" for building valid AssetBundle!";
						ClientMonitor.logger.Fatal(Common.Debug.LogTag.Inventory, message);
						Debug.LogError(message);
						return;
					}
					
					StartCoroutine(CreateHands());
				});
		}

		/// <summary>
		/// Polls every 0.03 s until the skeleton prefab from ItemNameChanged is set.
		/// </summary>
		protected System.Collections.IEnumerator CreateItem()
		{
			while (handsSkeletonPrefab == null)
			{
				yield return new WaitForSeconds(0.03f);
			}

			if (ItemRoot != null)
			{
				// The slot models hang on the old skeleton's bones: they are taken off it here and
				// hung on the new one below.
				foreach (HandsItemModelLoader loader in modelLoaders)
				{
					if (loader.ItemInstance != null)
						loader.ItemInstance.transform.parent = null;
					loader.ItemRoot = null;
				}
				Destroy(ItemRoot);
			}
			// Animator stays null until the new skeleton is parented, so ResetAnimation reports
			// not-loaded in between.
			Animator = null;

			ItemRoot = Instantiate(handsSkeletonPrefab, Vector3.zero, Quaternion.identity) as GameObject;
			if(ItemRoot == null)
			{
				ClientMonitor.logger.Fatal(Common.Debug.LogTag.Inventory, "Could not instantiate item animation! Use \"Asset Exporter\" for building valid AssetBundle!");
				Debug.LogError("Could not instantiate item animation! Use \"Asset Exporter\" for building valid AssetBundle!");
				yield break;
			}

			InitializeItemAnimator(ItemRoot);

			ItemRoot.name = "Item" + ItemName;

			// Clearing the prefab means the next CreateItem waits for a fresh load.
			handsSkeletonPrefab = null;

			Player.FirstPersonCameraWithWeaponCamera firstPersonCameraWithWeaponCamera = GetFirstPersonCameraWithWeaponCameraComponent();
			// Waits until the camera component exists on this GameObject, because the rig hangs
			// under its sway object.
			while (firstPersonCameraWithWeaponCamera == null)
			{
				yield return new WaitForSeconds(0.03f);
				firstPersonCameraWithWeaponCamera = GetFirstPersonCameraWithWeaponCameraComponent();
			}

			ItemRoot.transform.parent = firstPersonCameraWithWeaponCamera.WeaponSwayObject.transform;
			ItemRoot.SetActive(true);
			Animator = ItemRoot.GetComponent<Animator>();
			int count = System.Enum.GetNames(typeof(ItemAnimationClipType)).Length;
			// For each slot that has no bone, this waits frame by frame for the slot's clip,
			// because the root bone name arrives with the clip. It then finds that bone on the new
			// skeleton and attaches the model.
			for (int i = 0; i < count; i++)
			{
				if (modelLoaders[i].ItemRoot == null)
				{
					while (animationClipLoaders[i].ItemAnimationClip == null)
					{
						yield return new WaitForEndOfFrame();
					}
					string rootBoneName = animationClipLoaders[i].RootBoneName;
					modelLoaders[i].ItemRoot = Utility.FindChildRecursively(
						ItemRoot.transform,
						rootBoneName
					);
					modelLoaders[i].AssignToRoot();
				}
			}

            // The hands are rebuilt on the new skeleton. If CreateHands has already used up the
            // prefab, it is reloaded first.
            if (!string.IsNullOrEmpty(HandsName) == true)
            {
                if (handsModelPrefab == null)
                {
                    HandsNameChanged();
                }

                StartCoroutine(CreateHands());
            }

            // Placement is zeroed relative to the sway object after the animation check.
            ResetAnimation();

			ItemRoot.transform.localPosition = Vector3.zero;
			ItemRoot.transform.localRotation = Quaternion.identity;
		}

		/// <summary>
		/// Loads the "Animators/Item" controller and wraps it in a new override controller, so
		/// per-slot clip swaps do not change the shared asset. Update(0) applies the controller at
		/// once.
		/// </summary>
		private void InitializeItemAnimator(GameObject itemObject)
		{
			Object resource = UnityEngine.Resources.Load("Animators/Item");
			RuntimeAnimatorController animatorControler = resource as RuntimeAnimatorController;

			Animator animatorComponent = itemObject.GetComponent<Animator>();

			animatorOverrideController = new AnimatorOverrideController();
			animatorOverrideController.name = "Override item animation controller";
			animatorOverrideController.runtimeAnimatorController = animatorControler;
			animatorComponent.runtimeAnimatorController = animatorOverrideController;
			animatorComponent.Update(0.0f);
		}

		protected System.Collections.IEnumerator CreateHands()
		{  
			// Waits until both the skeleton and the hands prefab exist.
			while (ItemRoot == null || handsModelPrefab == null)
			{
				yield return new WaitForSeconds(0.03f);
			}

			GameObject hands = Instantiate(handsModelPrefab, Vector3.zero, Quaternion.identity) as GameObject;
			if(hands == null)
			{
				ClientMonitor.logger.Fatal(Common.Debug.LogTag.Inventory, "Could not instantiate hands model! Use \"Asset Exporter\" for building valid AssetBundle!");
				Debug.LogError("Could not instantiate hands model! Use \"Asset Exporter\" for building valid AssetBundle!");
				yield break;
			}

			hands.name = "Hands";

			// Any previous hands mesh is removed so hands do not stack up.
			if (handsMeshes != null)
			{
				Destroy(handsMeshes);
			}
			// AddSkinnedMeshTo returns the meshes bound to the skeleton, and the first one holds
			// the rest. With three meshes, for example, meshes[1] and meshes[2] are parented under
			// meshes[0]. The temporary instance is then destroyed.
			var meshes = SkinnedMeshTools.AddSkinnedMeshTo(hands, ItemRoot.transform);
			handsMeshes = meshes.Count > 0 ? meshes[0] : null;
			for (int i = 1; i < meshes.Count; i++)
			{
				meshes[i].transform.parent = handsMeshes.transform;
			}
			Destroy(hands);

			// Puts the whole rig, hands included, on the "Weapon" layer.
			Utility.SetLayerRecursively(ItemRoot, LayerMask.NameToLayer("Weapon"));
            
            handsModelPrefab = null;

			// Waits for each slot's model and turns it on once. The next loop then turns all of
			// them off, and SetAnimationClip reactivates the current one.
			foreach (HandsItemModelLoader loader in modelLoaders)
			{
				while (loader.ItemInstance == null)
				{
					yield return new WaitForSeconds(0.03f);
				}

				loader.ItemInstance.SetActive(true);
			}

			foreach (HandsItemModelLoader loader in modelLoaders)
			{
				loader.ItemInstance.SetActive(false);
			}
        }
        #endregion
    }
}
