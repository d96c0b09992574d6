/*
 * Moves its GameObject to a per-weapon arsenal pose whenever the attached weapon loader creates a
 * weapon. Update checks the WeaponLoader component each frame, and when it changes it subscribes a
 * handler. That handler loads and deserializes the arsenal position description for the item name
 * and applies it. A missing file logs an error and leaves the transform untouched.
 */
using Common.Debug;
using GameClient.Inventory.Weapons;
using GameClient.Loaders;
using GameClient.Resources;
using UnityEngine;

namespace GameClient.Inventory.Loaders
{
    public class WeaponArsenalPositionLoader : MonoBehaviour
    {
        public int priority;
        private WeaponLoader weaponLoader;

        private void Update()
        {
            var newLoader = GetComponent<WeaponLoader>();

            if (newLoader == weaponLoader) return;
            
            weaponLoader = newLoader;
            weaponLoader.OnWeaponCreated += loader =>
            {
                var resource = UnityEngine.Resources.Load<TextAsset>(ResourceUtility.GetPathForResource(WeaponUtility.GetWeaponArsenalPositionFileNameExtension(loader.ItemName), 
                    ResourceType.Weapon, ResourceFormat.Description));

                if (resource == null)
                {
				    ClientMonitor.logger.Error(LogTag.Resources, "Could not load arsenal position " + loader.ItemName);
                    return;
				}

                var positionObject = Common.Utility.DeserializeCustomObject<WeaponArsenalPosition>(resource.bytes, WeaponArsenalPosition.ExtraTypes);

                // Position and rotation are written in world space, so the pose ignores any
                // parent.
                transform.position = positionObject.position;
                transform.rotation = positionObject.rotation;
            };
        }

    }
}
