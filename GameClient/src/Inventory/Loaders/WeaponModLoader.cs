/*
 * Loads a weapon mod description by name and prepares the slot markers that WeaponModApplier joins
 * together. For a Mod type, it loads the model and any sight texture asynchronously and builds
 * slots on a new inactive instance in the model callback. Otherwise, it builds slots on the
 * existing modInstance, which LoadByCurrentWeapon sets to the weapon itself. In that case it may
 * also add a child loader for an advanced scope when the slot list offers a Scope slot. Loaded
 * turns true only after the instance and slots exist and any required sight texture has arrived.
 */
using System.Collections;
using System.Collections.Generic;
using Common;
using Common.Debug;
using GameClient.Inventory.Weapons;
using GameClient.Loaders;
using GameClient.Resources;
using UnityEngine;

namespace GameClient.Inventory.Loaders
{
    public class WeaponModLoader : MonoBehaviour
    {
        public int priority;

        private WeaponModDescription description;
        public GameObject modInstance;
        private GameObject cameraPoint;
        public bool CameraPointLoaded { get; private set; }

        public GameObject CameraPoint
        {
            get { return cameraPoint; }
        }

        private bool modInstanceLoaded;
        public Texture2D SniperSightTexture { get; private set; }
        public WeaponModLoader AdvancedModForScope { get; private set; }

        public bool Loaded
        {
            // True when slots are built and either no sight texture is named or the texture has
            // been assigned.
            get { return modInstanceLoaded && (!string.IsNullOrEmpty(description.sightTexture) && SniperSightTexture || string.IsNullOrEmpty(description.sightTexture)); }
        }

        public bool Applied
        {
            // True once the mod has a parent, which is what WeaponModApplier's SetParent gives it.
            get { return modInstance != null && modInstance.transform.parent != null; }
        }

        public WeaponModSlotList customWeaponModSlotList;

        public void LoadByCurrentWeapon(WeaponLoader weaponLoader)
        {
            StartCoroutine(WaitWeaponInstance(weaponLoader));
        }

        /// <summary>
        /// When modInstance was taken from weaponLoader.Weapon, destroying it here removes that
        /// weapon object as well.
        /// </summary>
        private void OnDestroy()
        {
            StopAllCoroutines();

            SniperSightTexture = null;

            if (cameraPoint != null)
            {
                Destroy(cameraPoint);
                cameraPoint = null;
                CameraPointLoaded = false;
            }

            if (modInstance != null)
            {
                Destroy(modInstance);
                modInstance = null;
            }
        }

        public void Load(string modName)
        {
            var resource = UnityEngine.Resources.Load<TextAsset>(ResourceUtility.GetPathForResource(modName, ResourceType.WeaponMod, ResourceFormat.Description));
			
            // A missing description logs an error and returns, so Loaded never becomes true.
            if (resource == null)
			{
				ClientMonitor.logger.Error(LogTag.Resources, "Could not load description " + modName);
                return;
			}

            LoadDescription(resource.bytes);
        }

        private void LoadDescription(byte[] bytesArray)
        {
            description = Common.Utility.DeserializeCustomObject<WeaponModDescription>(bytesArray, WeaponModDescription.ExtraTypes);

            // The texture and model requests run independently; the return keeps the slots from
            // being built a second time on the branch below.
            if (description.weaponModType == WeaponModType.Mod)
            {
                if (!string.IsNullOrEmpty(description.sightTexture))
                {
                    ResourceLoader.LoadAsync(ResourceUtility.GetPathForResource(description.sightTexture, ResourceType.Weapon, ResourceFormat.Png), (asset) =>
                    {
                        var texture = asset as Texture2D;
                        texture.wrapMode = TextureWrapMode.Repeat;
                        SniperSightTexture = texture;
                    });

                }

                ResourceLoader.LoadAsync(ResourceUtility.GetPathForResource(description.modelName, ResourceType.WeaponMod, ResourceFormat.Model), (asset) =>
                {
                    // Spawned at the origin and inactive; WeaponModApplier activates it when it is
                    // attached to a master slot.
                    modInstance = Instantiate(asset as GameObject, Vector3.zero, Quaternion.identity);
                    modInstance.name = asset.name;
                    modInstance.SetActive(false);

                    CreateSlotsAndCameraPoint();
                });
                return;
            }
            else if (!string.IsNullOrEmpty(description.advancedModForScope))
            {
                // The child scope loader lives on the same GameObject and shares this slot list,
                // loading its own description by the advanced scope name.
                var slotList = customWeaponModSlotList;
                if (slotList == null) slotList = GetComponent<WeaponModSlotList>();
                if (slotList.Contains(WeaponModifierSlot.Scope))
                {
                    AdvancedModForScope = gameObject.AddComponent<WeaponModLoader>();
                    AdvancedModForScope.customWeaponModSlotList = slotList;
                    AdvancedModForScope.Load(description.advancedModForScope);
                }
            }

            // For non-Mod types, the slots are built on whatever modInstance already holds, so it
            // must be set before Load.
            CreateSlotsAndCameraPoint();
        }

        private IEnumerator WaitWeaponInstance(WeaponLoader weaponLoader)
        {
            while (weaponLoader.Weapon == null)
                yield return new WaitForEndOfFrame();

            // The weapon itself becomes the mod instance, so its own slots come from the
            // description named by the item name.
            modInstance = weaponLoader.Weapon;
            Load(weaponLoader.ItemName);
        }

        private void CreateSlotsAndCameraPoint()
        {
            if (description.useOverrideCameraAimPoint)
            {
                cameraPoint = new GameObject("Camera Point");
                // A path that is not found falls back to the mod instance's root.
                cameraPoint.transform.parent = modInstance.transform.Find(description.overrideCameraAimPointTransformPath) ?? modInstance.transform;
                cameraPoint.transform.localPosition = description.overrideCameraAimPointPos;
                cameraPoint.transform.localRotation = description.overrideCameraAimPointRot;
                CameraPointLoaded = true;
            }

            // Adds one slot per description entry to the public slots list, which WeaponModApplier
            // reads.
            foreach (var descriptionSlot in description.weaponSlots)
            {
                var slot = CreateNewSlot(modInstance.transform, descriptionSlot);
                slots.Add(slot);
            }

            modInstanceLoaded = true;
        }

        /// <summary>
        /// Without a description slot, the result is a Female slot with the default slot type, on
        /// an unparented object at the origin. With one, it copies the mode and type and parents
        /// the object under the path or the root with the given offset.
        /// </summary>
        public static Slot CreateNewSlot(Transform root, WeaponSlot descriptionSlot = null)
        {
            var weaponSlot = new WeaponSlot();
            if (descriptionSlot == null)
            {
                weaponSlot.slotMode = WeaponSlot.SlotMode.Female;
            }
            else
            {
                weaponSlot.slotMode = descriptionSlot.slotMode;
                weaponSlot.slotType = descriptionSlot.slotType;
            }

            var slotObj = new GameObject();
            if (descriptionSlot != null)
            {
                slotObj.transform.parent = root.Find(descriptionSlot.transformPath) ?? root;
                slotObj.transform.localPosition = descriptionSlot.position;
                slotObj.transform.localRotation = descriptionSlot.rotation;
            }

            var slot = new Slot() {weaponSlot = weaponSlot, gameObject = slotObj};
            UpdateWeaponSlotGameObjectName(slot);

            return slot;

        }

        public static void UpdateWeaponSlotGameObjectName(Slot slot)
        {
            // Names the object "Mode Type", for example "Female Scope".
            slot.gameObject.name = slot.weaponSlot.slotMode + " " + slot.weaponSlot.slotType;
        }

        public readonly List<Slot> slots = new List<Slot>();

        public class Slot
        {
            public WeaponSlot weaponSlot;
            public GameObject gameObject;
        }
    }
}
