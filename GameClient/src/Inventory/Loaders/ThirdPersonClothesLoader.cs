/*
 * Loads third-person clothes and skins them onto the character's "Skin" child, or onto whatever
 * GetRootTransform returns. An ItemName change resolves the ClothesDescription from the shared
 * pool or from Resources, caching it in the pool. Load then fetches the clothes model
 * asynchronously. The callback instantiates the model and starts AttachClothesToSkin. That
 * coroutine waits for the root, replaces any previous clothes with the transferred skinned meshes,
 * stores them in Clothes and raises the created event.
 */
using System;
using System.Collections;
using Common.Debug;
using GameClient.Managers;
using GameClient.Inventory.Clothes;
using GameClient.Loaders;
using GameClient.Resources;
using UnityEngine;

namespace GameClient.Inventory.Loaders
{
    public class ThirdPersonClothesLoader : ClothesLoader
    {
        /// <summary>
        /// When true, attaching waits until end of frame, but only while a local avatar exists and
        /// replay mode is off.
        /// </summary>
        public bool delayed = false;

        private Transform GetSkinTransform() {
            return transform.Find("Skin");
        }

        protected ClothesDescription currentDescription;

        protected override void OnDestroy() {
            DestroyClothes();
            base.OnDestroy();
        }

        /// <summary>
        /// Unlike the first-person loader, the old clothes are not cleared here; they stay until
        /// the new ones attach.
        /// </summary>
        protected override void ItemNameChanged() {
            const LogTag tag = LogTag.Client | LogTag.Inventory | LogTag.LOG_ERROR;
            if (DescriptionPoolManager.clothesDescriptions.ContainsKey(GetResourceName()) == false) {
                TextAsset asset = UnityEngine.Resources.Load<TextAsset>(ResourceUtility.GetPathForResource(GetResourceName(), ResourceType.Clothes, ResourceFormat.Description));
                if (asset == null) {
                    ClientMonitor.logger.Fatal(LogTag.Resources, "failed to load description " + GetResourceName(), 0UL);
                    return;
                }
                currentDescription = Common.Utility.DeserializeCustomObject<ClothesDescription>(asset.bytes, ClothesDescription.ExtraTypes);
            } else {
                currentDescription = DescriptionPoolManager.clothesDescriptions[GetResourceName()];
            }
            if (currentDescription == null) {
                string logMessage = string.Format("Could not deserialize ClothesDescription from file: \"{0}\". Use \"Weapon Model Exporter\" for building valid ClothesDescription!", GetResourceName());
                ClientMonitor.logger.Fatal(tag, logMessage, 0UL);
                return;
            } 
            if (DescriptionPoolManager.clothesDescriptions.ContainsKey(GetResourceName()) == false)
                DescriptionPoolManager.clothesDescriptions.Add(GetResourceName(), currentDescription);
            Load();
        }

        /// <summary>
        /// Entries that were already destroyed are skipped. ClothesDestroyed is raised only when an
        /// array existed.
        /// </summary>
        private void DestroyClothes() {
            if (Clothes != null) {
                foreach (GameObject cloth in Clothes) {
                    if (cloth != null) {
                        Destroy(cloth);
                    }
                }
                
                Clothes = null;
                ClothesDestroyed();
            }
        }
        
        private void Load() {
            const LogTag tag = LogTag.Client | LogTag.Inventory | LogTag.LOG_ERROR;

            if (string.IsNullOrEmpty(currentDescription.clothesModel)) {
                string logMessage = string.Format("Could not find clothes model name in ClothesDescription! File: \"{0}\". Use \"Clothes Exporter\" for building valid ClothesDescription!", GetResourceName());
                ClientMonitor.logger.Fatal(tag, logMessage, 0UL);
                return;
            }

            ResourceLoader.LoadAsync(ResourceUtility.GetPathForResource(currentDescription.clothesModel, ResourceType.Clothes, ResourceFormat.Model), delegate(UnityEngine.Object asset)
            {
                if (asset == null)
                {
                    string logMessage = string.Format("Could not instantiate clothes model! File: \"{0}", currentDescription.clothesModel);
                    ClientMonitor.logger.Fatal(tag, logMessage, 0UL);
                    return;
                }
                // The instance is kept inactive until a root transform is found.
                GameObject clothesInstance = Instantiate(asset, Vector3.zero, Quaternion.identity) as GameObject;
                StartCoroutine(AttachClothesToSkin(clothesInstance));
            });
        }

        /// <summary>
        /// Subclasses can override this to skin clothes onto a different root.
        /// </summary>
        protected virtual Transform GetRootTransform() {
            return GetSkinTransform();
        }

        protected IEnumerator AttachClothesToSkin(GameObject clothesInstance) {
            clothesInstance.SetActive(false);
            if (delayed && GameMatch.instance.localAvatarID != 0 && !GameMatch.instance.replayMode) {
                yield return new WaitForEndOfFrame();
            }
            Transform rootTransform = GetRootTransform();
            // The root may appear later, so this polls every 0.03 s.
            while (rootTransform == null) {
                yield return new WaitForSeconds(0.03f);
                rootTransform = GetRootTransform();
            }

            // Old clothes are destroyed only after the new root is found, so the swap happens in
            // one step.
            DestroyClothes();

            clothesInstance.SetActive(true);
            var al = SkinnedMeshTools.AddSkinnedMeshTo(clothesInstance, rootTransform);
            // An asset with no skinned meshes throws, which ends the coroutine before
            // clothesInstance is destroyed or ClothesCreated is raised.
            if (al.Count > 0) {
                Clothes = new GameObject[al.Count];
                for (var i = 0; i < al.Count; ++i) {
                    Clothes[i] = al[i];
                }
            } else {
                throw new Exception("Invalid clothes!");
            }
            Destroy(clothesInstance);
            ClothesCreated();
        }
    }
}
