/*
 * Loads the animation clip for one hands-item slot asynchronously, from a prefab that carries an
 * AnimationClipContainer. It exposes the clip and its root bone name, and it calls the owning
 * skeleton loader's ResetAnimation so that loader can re-check whether every slot is ready.
 */
using GameClient.AnimationBehavior;
using UnityEngine;

namespace GameClient.Inventory.Loaders
{
	using Items;
	using Resources;

	public class HandsItemAnimationClipLoader : ItemLoader
	{
		public AnimationClip ItemAnimationClip { get; protected set; }
		public ItemAnimationClipType Type { get; set; }
		public string RootBoneName { get; set; }
		public HandsItemSkeletonLoader HandsItemSkeletonLoader { get; set; }

		protected override void ItemNameChanged()
		{
			// The clip is cleared and the skeleton reset before the load starts, so
			// AnimationsLoaded stays false until the new clip arrives. HandsItemSkeletonLoader
			// must already be set at this point.
			StopAllCoroutines();

			ItemAnimationClip = null;
			HandsItemSkeletonLoader.ResetAnimation();

			var path = ResourceUtility.GetPathForResource(GetResourceName(), ResourceType.HandsItem, ResourceFormat.AnimationClip);

			GameClient.Loaders.ResourceLoader.LoadAsync(path,
				(asset) =>
				{
					var animClipContainer = asset as GameObject;
					if (animClipContainer != null)
					{
						var component = animClipContainer.GetComponent<AnimationClipContainer>();
						ItemAnimationClip = component.animation;
						RootBoneName = component.rootBoneName;
						// Resetting again once the clip is in lets the skeleton apply the current
						// clip if every other slot is also ready.
						HandsItemSkeletonLoader.ResetAnimation();
					}

					// This branch covers both a non-GameObject asset and a container that has no
					// clip.
					if (ItemAnimationClip == null)
					{
						string message = "Could not load item animation clip! File: \"" + GetResourceName() + "\". Use \"Asset Exporter\" for building valid AssetBundle!";
						ClientMonitor.logger.Fatal(Common.Debug.LogTag.Inventory, message);
						Debug.LogError(message);
					}
				});
		}

		protected void Clear()
		{
			StopAllCoroutines();
			ItemAnimationClip = null;
		}

		protected override void OnDestroy()
		{
			Clear();
		}
	}
}
