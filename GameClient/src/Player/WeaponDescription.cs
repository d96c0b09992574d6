/*
 * Holds a weapon's loader and mod components, and controls whether the weapon object is shown.
 * Setting `WeaponEnabled` applies the change at once if the weapon object exists. If it does not
 * exist yet, a coroutine is started that waits until it appears and then applies the value.
 * Applying a value turns off the ragdoll, sets the object active or inactive, and restores its
 * default position.
 */
using System.Collections;
using System.Collections.Generic;
using GameClient.Inventory.Loaders;
using UnityEngine;

namespace GameClient.Player
{
    public class WeaponDescription : MonoBehaviour
    {
        public ulong id;
        public WeaponLoader weaponLoader;
        public WeaponModSlotList weaponModSlotList;
        public WeaponModLoader[] weaponModLoaders;
        public WeaponModApplier weaponModApplier;
        private bool weaponEnabled = true;

        public bool WeaponEnabled
        {
            get => weaponEnabled;
            set
            {
                // Repeated sets of the same value do nothing, which avoids restarting the wait
                // coroutine.
                if(weaponEnabled == value)
                {
                    return;
                }
                weaponEnabled = value;

                if(weaponLoader.Weapon != null)
                {
                    SetWeaponEnabled();
                }
                else
                {
                    // Stopping every coroutine on this component first ensures that only one
                    // waiter is running.
                    StopAllCoroutines();
                    StartCoroutine(WaitWeapon());
                }
            }
        }

        private void OnDestroy()
        {
            StopAllCoroutines();
        }

        private void SetWeaponEnabled()
        {
            weaponLoader.SetRagdollEnabled(false);
            weaponLoader.Weapon.SetActive(weaponEnabled);
            weaponLoader.ApplyDefaultPosition();
        }

        private IEnumerator WaitWeapon()
        {
            while(weaponLoader.Weapon == null)
            {
                // The loop checks for the loaded weapon once at the end of each frame, with no
                // timeout.
                yield return new WaitForEndOfFrame();
            }

            // The value is read here rather than captured when the coroutine starts, so the most
            // recent assignment wins.
            SetWeaponEnabled();
        }
    }
}
