/*
 * Loads a skin mesh model asynchronously and, in a coroutine, binds its skinned meshes to the
 * "Skin" child created by the skin animation loader. The coroutine waits frame by frame until that
 * child exists. The first bound mesh becomes instance and the others are parented under it.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace GameClient.Inventory.Loaders
{
	public class SkinModelLoader : ItemLoader
	{
		GameObject instance;
		List<GameObject> skinObjects;

		Transform rootTransform;

		Coroutine attachRoutine;

		public bool delayed;

		#region Loader
		protected override void OnDestroy()
		{
			if (instance != null)
			{
				Destroy(instance);
				instance = null;
			}
		}

		protected override void ItemNameChanged()
		{
			var path = Resources.ResourceUtility.GetPathForResource(GetResourceName(), Resources.ResourceType.Skin, Resources.ResourceFormat.Model);
		
			GameClient.Loaders.ResourceLoader.LoadAsync(path,
				(asset) =>
				{
					// A pending attach is stopped so an older coroutine does not bind a replaced
					// instance.
					if (attachRoutine != null)
					{
						StopCoroutine(attachRoutine);
						attachRoutine = null;
					}

					if (instance != null)
					{
						Destroy(instance);
					}

					if(asset == null)
					{
						string message = "Could not instantiate skin model! File: \"" + GetResourceName();
						ClientMonitor.logger.Fatal(Common.Debug.LogTag.Inventory, message);
						Debug.LogError(message);
						return;
					}

					instance = Instantiate(asset, base.transform.position, base.transform.rotation) as GameObject;
					attachRoutine = StartCoroutine(AttachSkin());
				});
		}

		private IEnumerator AttachSkin()
		{
			// The model is hidden while it waits for the skin.
			instance.SetActive(false);

			// The extra frame of delay applies only when delayed is set, localAvatarID is non-zero
			// and the match is not a replay.
			if (this.delayed && GameMatch.instance.localAvatarID != 0 && !GameMatch.instance.replayMode)
			{
				yield return new WaitForEndOfFrame();
			}

			rootTransform = transform.Find("Skin");
			while (rootTransform == null)
			{
				yield return new WaitForEndOfFrame();
				rootTransform = transform.Find("Skin");
			}

            instance.SetActive(true);

            // The temporary instance is kept so it can be destroyed after its meshes are bound to
            // the skin bones.
            GameObject oldInstance = instance;

			List<GameObject> skinnedMeshes = SkinnedMeshTools.AddSkinnedMeshTo(instance, rootTransform);

			if (skinnedMeshes.Count > 0)
			{
				instance = skinnedMeshes[0];

				for (int i = 1; i < skinnedMeshes.Count; i++)
				{
					skinnedMeshes[i].transform.parent = instance.transform;
				}
			}
			else
			{
				// A model with no skinned meshes throws.
				throw new System.Exception("Invalid skin model!");
			}

			skinObjects = skinnedMeshes;

			Destroy(oldInstance);
		}
		#endregion
	}
}
