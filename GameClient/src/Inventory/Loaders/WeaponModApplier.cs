/*
 * Fits finished weapon mods together by snapping each mod's male slot onto the female slot of the
 * same type. Apply waits for the weapon, then polls until every mod loader, and any advanced scope
 * loader it owns, reports Loaded. It then maps each slot type to a female transform and reparents
 * each mod instance whose male slot has a match. Matched mods are activated and their male slot
 * markers destroyed.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Common;
using GameClient.Inventory.Weapons;
using UnityEngine;

namespace GameClient.Inventory.Loaders
{
    public class WeaponModApplier : MonoBehaviour
    {
        private WeaponLoader weaponLoader;
        public WeaponModLoader[] customWeaponModLoaders;

        private void Start()
        {
            StartCoroutine(Apply());
        }

        private void OnDestroy()
        {
            StopAllCoroutines();
        }

        /// <summary>
        /// Must be called before Start, because the coroutine reads weaponLoader.Weapon on its
        /// first step.
        /// </summary>
        public void SetWeaponLoader(WeaponLoader loader)
        {
            weaponLoader = loader;
        }

        private IEnumerator Apply()
        {
            while (weaponLoader.Weapon == null)
                yield return new WaitForEndOfFrame();

            var allLoaded = false;
            var loaders = customWeaponModLoaders;
            while (!allLoaded)
            {
                allLoaded = true;

                //for dynamic updating weaponMod in ArmoryPage
                if (customWeaponModLoaders == null) loaders = GetComponents<WeaponModLoader>();

                foreach (var loader in loaders)
                {
                    if (loader.Loaded == false || (loader.AdvancedModForScope != null && loader.AdvancedModForScope.Loaded == false))
                    {
                        allLoaded = false;
                        break;
                    }
                }

                if (!allLoaded)
                    yield return new WaitForEndOfFrame();
            }

            var queue = new List<WeaponModLoader>();
            queue.AddRange(loaders);

            // Advanced scope loaders are queued after the main ones; the Contains check stops one
            // already in the list from being queued twice.
            var innerScopes = loaders.Where(w => w.AdvancedModForScope != null && !loaders.Contains(w.AdvancedModForScope));
            queue.AddRange(innerScopes.Select(w => w.AdvancedModForScope));

            var masters = new Dictionary<WeaponModifierSlot, Transform>();

            foreach (var loader in queue)
            {
                var femaleSlots = loader.slots.FindAll(s => s.weaponSlot.slotMode == WeaponSlot.SlotMode.Female);
                foreach (var slot in femaleSlots)
                {
                    // Remove before Add means a later female slot of the same type replaces an
                    // earlier one, following queue order.
                    masters.Remove(slot.weaponSlot.slotType);
                    masters.Add(slot.weaponSlot.slotType, slot.gameObject.transform);
                }
            }

            //Apply
            foreach (var loader in queue)
            {
                var targetSlot = loader.slots.FirstOrDefault(s => s.weaponSlot.slotMode == WeaponSlot.SlotMode.Male);
                if (targetSlot == null) continue;

                var targetTransform = targetSlot.gameObject.transform;

                Transform master;

                if (masters.TryGetValue(targetSlot.weaponSlot.slotType, out master))
                {
                    var modInstanceTransform = loader.modInstance.transform;
                    // Places the mod so its male slot sits on the master's origin: the inverse
                    // slot rotation is applied to the negated slot position and scaled per axis.
                    // Example: slot at local (0, 0.1, 0) with no rotation and unit scale gives (0,
                    // -0.1, 0). SetParent with false keeps these local values under the master.
                    var rotation = Quaternion.Inverse(targetTransform.localRotation);
                    var scale = modInstanceTransform.localScale;
                    var localPos = rotation * -targetTransform.localPosition;
                    modInstanceTransform.localPosition = new Vector3(localPos.x * scale.x, localPos.y * scale.y, localPos.z * scale.z);
                    modInstanceTransform.localRotation = rotation;
                    modInstanceTransform.SetParent(master, false);

                    loader.modInstance.SetActive(true);

                    // Exact type match, so a subclass of FirstPersonWeaponLoader does not get the
                    // layer change.
                    if (weaponLoader.GetType() == typeof(FirstPersonWeaponLoader))
                    {
                        Utility.SetLayerRecursively(loader.modInstance, 8);
                    }

                    // A male slot with no matching female keeps its marker, and that mod stays
                    // inactive.
                    Destroy(targetSlot.gameObject);
                }
            }
        }
    }
}
