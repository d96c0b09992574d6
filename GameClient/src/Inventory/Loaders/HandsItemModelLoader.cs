/*
 * Loads the model for one hands-item slot synchronously through Resources.Load and instantiates it
 * inactive. It builds an audio event for the item's action sounds and parents the model onto a
 * root bone. The skeleton loader creates one of these for each clip type and sets SkeletonLoader
 * and ItemRoot. Whether SkeletonLoader is set decides between first-person and third-person audio
 * routing.
 */
using UnityEngine;

namespace GameClient.Inventory.Loaders
{
	using Items;
	using Resources;
	using Audio;

	public class HandsItemModelLoader : ItemLoader
	{
		public HandsItemSkeletonLoader SkeletonLoader { get; set; }
		public GameObject ItemInstance { get; private set; }
		public Transform ItemRoot { get; set; }

		public AudioEvent ActionAudioEvent;
		protected AudioClipHandle ActionAudioClip;

		#region Loader

		protected override void OnDestroy()
		{
			Clear();
		}

		protected override void ItemNameChanged()
		{
			// The old instance is destroyed and the skeleton reset first, so AnimationsLoaded
			// drops while this slot has no model.
			Clear();
			if (SkeletonLoader != null)
			{
				SkeletonLoader.ResetAnimation();
			}

            Object itemModel = UnityEngine.Resources.Load(ResourceUtility.GetPathForResource(GetResourceName(), ResourceType.HandsItem, ResourceFormat.Model));
            if (itemModel == null)
			{
				string message = "Could not instantiate knife! File: \"" + GetResourceName();
				ClientMonitor.logger.Fatal(Common.Debug.LogTag.Inventory, message);
				Debug.LogError(message);
                return;
            }

            // The model spawns at the loader's pose. AssignToRoot later reparents it and zeroes
            // its local transform.
            ItemInstance = Instantiate(itemModel, transform.position, transform.rotation) as GameObject;

			if (SkeletonLoader != null)
			{
				SkeletonLoader.ResetAnimation();
			}


			// The model stays inactive here, and the skeleton's SetAnimationClip turns on only the
			// current slot's model.
			ItemInstance.SetActive(false);

			ActionAudioClip = AudioClipStore.Add(GetResourceName(), ResourceType.HandsItem, 2);

			// With a skeleton, the sound goes through the first-person Shooting group as a 3D
			// listener event. Without one, it goes through the third-person group and is attached
			// to ItemInstance.
			if (SkeletonLoader != null)
			{
				ActionAudioEvent = new AudioEvent3DListener(new MultipleAudioHandle(ActionAudioClip, MixerGroupManager.GetFirstPersonGroup(MixerGroupManager.Group.Shooting)));
			}
			else
			{
				ActionAudioEvent = new AudioEvent3DParent(new MultipleAudioHandle(ActionAudioClip, MixerGroupManager.GetThirdPersonGroup(MixerGroupManager.Group.Shooting)), ItemInstance);
			}

			// If ItemRoot is still unknown this call does nothing. The skeleton's CreateItem calls
			// AssignToRoot again after it finds the root bone.
			AssignToRoot();
		}

		#endregion

		private void Clear()
		{
			if (ItemInstance != null)
			{
				Destroy(ItemInstance);
				ItemInstance = null;
			}
		}

		/// <summary>
		/// Both the bone and the instance are required. Resetting the local position, rotation and
		/// scale makes the model sit exactly on the bone.
		/// </summary>
		public void AssignToRoot()
		{
			if (ItemRoot != null && ItemInstance != null)
			{
				ItemInstance.transform.parent = ItemRoot;
				ItemInstance.transform.localPosition = Vector3.zero;
				ItemInstance.transform.localRotation = Quaternion.identity;
				ItemInstance.transform.localScale = Vector3.one;
			}
		}
	}
}
