/*
 * Resets and plays the loader's sound event at the given index, which must lie within soundEvents.
 */
using GameClient.Audio;
using GameClient.Inventory.Loaders;
using UnityEngine;

namespace GameClient.Inventory.Controllers
{
    public class WeaponAudioController : MonoBehaviour
    {
        public WeaponLoader weaponLoader;

        void SoundEvent(int index)
        {
            AudioHandle handle = weaponLoader.soundEvents[index].AudioHandle;
            handle.Reset();
            handle.Play(true);
        }
    }
}
