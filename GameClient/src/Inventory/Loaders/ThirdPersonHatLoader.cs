/*
 * Loads a hat from a clothes description. The item name leads to a description TextAsset, loaded
 * synchronously and deserialized. Its clothesModel names a model that is loaded asynchronously and
 * instantiated under the head bone at AvatarManager.AvatarHeadBonePath. Old clothes are destroyed,
 * raising ClothesDestroyed, only once the new instance exists; Clothes then becomes a one-element
 * array and ClothesCreated is raised.
 */
using UnityEngine;

namespace GameClient.Inventory.Loaders
{
	public class ThirdPersonHatLoader : ClothesLoader
	{
		public bool delayed;

		protected Clothes.ClothesDescription currentDescription;

		private Transform GetSkinTransform()
		{
			return transform.Find("Skin");
		}

		protected override void OnDestroy()
		{
			// Clothes are destroyed before the base clears subscribers, so listeners still receive
			// ClothesDestroyed.
			DestroyClothes();
			base.OnDestroy();
		}

		protected override void ItemNameChanged()
		{
			TextAsset clothesDescriptionFile = UnityEngine.Resources.Load<TextAsset>(Resources.ResourceUtility.GetPathForResource(GetResourceName(), Resources.ResourceType.Clothes, Resources.ResourceFormat.Description));
			if (clothesDescriptionFile == null)
			{
				ClientMonitor.logger.Fatal(Common.Debug.LogTag.Clothes, "failed to load description " + GetResourceName());
				return;
			}

			// The bytes are deserialized with the description's ExtraTypes; a null result stops
			// the load.
			currentDescription = Common.Utility.DeserializeCustomObject<Clothes.ClothesDescription>(clothesDescriptionFile.bytes, GameClient.Inventory.Clothes.ClothesDescription.ExtraTypes);
			if (currentDescription == null)
			{
				string message = "Could not deserialize ClothesDescription from file: \"" + GetResourceName() + "\". Use \"Weapon Model Exporter\" for building valid ClothesDescription!";
				ClientMonitor.logger.Fatal(Common.Debug.LogTag.Inventory, message);
				return;
			}

			Load();
		}

		private void DestroyClothes()
		{
			if (Clothes != null)
			{
				foreach (GameObject item in Clothes)
				{
					if (item != null)
					{
						Destroy(item);
					}
				}
				Clothes = null;
				ClothesDestroyed();
			}
		}

		private void Load()
		{
			// A description without a model name ends the load here and keeps the current clothes.
			if (string.IsNullOrEmpty(currentDescription.clothesModel))
			{
				string message = "Could not find clothes model name in ClothesDescription! File: \"" + GetResourceName() + "\". Use \"Clothes Exporter\" for building valid ClothesDescription!";
				ClientMonitor.logger.Fatal(Common.Debug.LogTag.Inventory, message);
				return;
			}

			GameClient.Loaders.ResourceLoader.LoadAsync(Resources.ResourceUtility.GetPathForResource(currentDescription.clothesModel, Resources.ResourceType.Clothes, Resources.ResourceFormat.Model), (Object asset) =>
			{
				if (asset == null)
				{
					string message = "Could not instantiate clothes model! File: \"" + currentDescription.clothesModel;
					ClientMonitor.logger.Fatal(Common.Debug.LogTag.Inventory, message);
					return;
				}

				GameObject clothesInstance = Instantiate(asset) as GameObject;
				// The bone search starts at this loader's transform. SetParent with false keeps
				// the prefab's local pose relative to the bone.
				Transform headBone = Utility.FindChildRecursively(transform, Managers.Game.AvatarManager.AvatarHeadBonePath);

				clothesInstance.transform.SetParent(headBone, false);

				// Destroy previous before assigning a new one
				DestroyClothes();

				Clothes = new[]
				{ clothesInstance };

				ClothesCreated();
			});
		}

		/// <summary>
		/// By default the root is the "Skin" child.
		/// </summary>
		protected virtual Transform GetRootTransform()
		{
			return GetSkinTransform();
		}
	}
}
