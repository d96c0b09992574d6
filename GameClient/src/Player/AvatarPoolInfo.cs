/*
 * Marks a pooled avatar as ready once every clothing, weapon and weapon-mod loader on its pool
 * item has finished. `Update` polls the loaders each frame and returns at the first one still
 * pending. When all are done, it runs a one-time pass over the clothing renderers. That pass
 * copies their materials into the avatar description's material list and moves them to render
 * queue 2001.
 */
using System.Collections.Generic;
using GameClient.Inventory.Loaders;
using GameClient.Pools;
using UnityEngine;

namespace GameClient.Player
{
    public class AvatarPoolInfo : MonoBehaviour
    {
        public AvatarPool.AvatarItem avatarPoolItem;
        private bool isReady = false;
        public void Update()
        {
            // Once `isReady` is set, this frame check costs nothing, so the material pass below
            // runs at most once per component.
            if(!isReady)
            {
                foreach(var clothesLoader in avatarPoolItem.clothesLoaders)
                {
                    if(clothesLoader.Clothes == null)
                    {
                        // Any unfinished loader ends this frame's check, and the whole scan
                        // repeats from the first clothes loader next frame.
                        return;
                    }
                }
                foreach(var weaponLoader in avatarPoolItem.weaponLoaders)
                {
                    if(weaponLoader.Weapon == null)
                    {
                        return;
                    }
                }
                foreach(var weaponModLoader in avatarPoolItem.weaponModLoaders)
                {
                    // A mod must be both loaded and applied before the avatar counts as ready;
                    // being loaded alone is not enough.
                    if(!weaponModLoader.Loaded || !weaponModLoader.Applied)
                    {
                        return;
                    }
                }
                // The flag is set before the material pass, so a pass that throws is not retried
                // on later frames.
                isReady = true;
                foreach(var clothesLoader in avatarPoolItem.clothesLoaders)
                {
                    foreach(var clothes in clothesLoader.Clothes)
                    {
                        var renderer = clothes.GetComponent<Renderer>();
                        avatarPoolItem.avatarDescription.materials.AddRange(renderer.materials);
                        foreach(var mat in renderer.materials)
                        {
                            // This is one step after Unity's default Geometry queue of 2000, so
                            // clothing draws after ordinary opaque geometry.
                            mat.renderQueue = 2001;
                        }
                    }
                }
            }
        }
    }
}
