/*
 * Loads a hands model by item name asynchronously and instantiates it at the loader's pose. It
 * then rebinds the model's skinned meshes onto this object's hierarchy through SkinnedMeshTools,
 * keeping the first mesh as handsInstance with the others parented under it.
 */
using System;
using UnityEngine;

namespace GameClient.Inventory.Loaders
{
	public class HandsLoader : ItemLoader
	{
		private GameObject handsInstance;

		#region Loader

		protected override void OnDestroy()
		{
			if (handsInstance != null)
			{
				Destroy(handsInstance);
				handsInstance = null;
			}
		}

		protected override void ItemNameChanged()
		{
			var path = Resources.ResourceUtility.GetPathForResource(GetResourceName(), Resources.ResourceType.Hands, Resources.ResourceFormat.Model);

			GameClient.Loaders.ResourceLoader.LoadAsync(path, 
				(asset) =>
				{
					// Each completed load replaces the previous hands.
					if (handsInstance != null)
					{
						Destroy(handsInstance);
					}

					handsInstance = Instantiate(asset, base.transform.position, base.transform.rotation) as GameObject;
					if(handsInstance == null)
					{
						string message = "Could not instantiate hands! File: \"" + GetResourceName() + "\". Use \"Asset Exporter\" for building valid AssetBundle!";
						ClientMonitor.logger.Fatal(Common.Debug.LogTag.Inventory, message);
						return;
					}
					
					AttachHandsToSkin();
				});
		}

		#endregion

		private void AttachHandsToSkin()
		{
			// The temporary instance is kept so it can be destroyed once its meshes have been
			// copied onto this transform.
			GameObject oldHandsInstance = handsInstance;

			var skinnedMeshes = SkinnedMeshTools.AddSkinnedMeshTo(handsInstance, base.transform);

			if (skinnedMeshes.Count > 0)
			{
				handsInstance = skinnedMeshes[0];

				for (int i = 1; i < skinnedMeshes.Count; i++)
				{
					skinnedMeshes[i].transform.parent = handsInstance.transform;
				}
			}
			else
			{
				// A model with no skinned meshes throws.
				throw new Exception("Invalid clothes!");
			}

			Destroy(oldHandsInstance);
		}
	}
}
