/*
 * Waits for the sibling weapon loader's weapon, then requests async loads of every shot effect and
 * show or hide sound named in its description. It reports IsDone once all requested loads have
 * called back. One flag per load marks what is still pending, and names that are empty are
 * skipped.
 */
using System.Collections;
using GameClient.Loaders;
using GameClient.Resources;
using UnityEngine;

namespace GameClient.Inventory.Loaders
{
    public class WeaponEffectsLoader : MonoBehaviour
    {
        /// <summary>
        /// A flag is true from the moment its request is sent until its callback runs.
        /// </summary>
        private bool[] loading = new bool[6];
        public bool IsDone { get; private set; }

        private void Awake()
        {
            StartCoroutine(LoadEffects());
        }

        private IEnumerator LoadEffects()
        {
            var weaponLoader = GetComponent<WeaponLoader>();

            // Description is read only after this wait, once the weapon exists.
            while (weaponLoader.Weapon == null)
                yield return new WaitForEndOfFrame();

            // Load Firstperson Shot effect
            if (!string.IsNullOrEmpty(weaponLoader.Description.firstPersonShotEffect.resourceName))
            {
                loading[0] = true;
                // The loaded asset is not kept; the callback only clears the flag.
                ResourceLoader.LoadAsync(ResourceUtility.GetPathForResource(weaponLoader.Description.firstPersonShotEffect.resourceName, ResourceType.Weapon, ResourceFormat.ParticlesEffect), (asset) =>
                {
                    loading[0] = false;
                });
            }

            // Load Firstperson Shot effect in aim
            if (!string.IsNullOrEmpty(weaponLoader.Description.firstPersonInAimShotEffect))
            {
                loading[1] = true;
                ResourceLoader.LoadAsync(ResourceUtility.GetPathForResource(weaponLoader.Description.firstPersonInAimShotEffect, ResourceType.Weapon, ResourceFormat.ParticlesEffect), (asset) =>
                {
                    loading[1] = false;
                });
            }

            // Load Thirdperson Shot effect
            if (!string.IsNullOrEmpty(weaponLoader.Description.thirdPersonShotEffect.resourceName))
            {
                loading[2] = true;
                ResourceLoader.LoadAsync(ResourceUtility.GetPathForResource(weaponLoader.Description.thirdPersonShotEffect.resourceName, ResourceType.Weapon, ResourceFormat.ParticlesEffect), (asset) =>
                {
                    loading[2] = false;
                });
            }

            // Load Weapon hide Sound effect
            if (!string.IsNullOrEmpty(weaponLoader.Description.weaponHideSoundEffect))
            {
                loading[3] = true;
                ResourceLoader.LoadAsync(ResourceUtility.GetPathForResource(weaponLoader.Description.weaponHideSoundEffect, ResourceType.Weapon, ResourceFormat.Sound), (asset) =>
                {
                    loading[3] = false;
                });
            }

            // Load Weapon show Sound effect
            if (!string.IsNullOrEmpty(weaponLoader.Description.weaponShowSoundEffect))
            {
                loading[5] = true;
                ResourceLoader.LoadAsync(ResourceUtility.GetPathForResource(weaponLoader.Description.weaponShowSoundEffect, ResourceType.Weapon, ResourceFormat.Sound), (asset) =>
                {
                    loading[5] = false;
                });
            }

            // Loops while any flag is still true. If the description names nothing, it passes at
            // once and IsDone is set in the same frame.
            while (!System.Array.TrueForAll(loading, l => !l))
            {
                yield return new WaitForEndOfFrame();
            }
            loading = null;

            IsDone = true;
        }
    }
}
