/*
 * Abstract base for weapon loaders. It holds the instantiated weapon, its Animator, layer indices,
 * effect anchors, description and audio, and raises created and destroyed events. Subclasses call
 * WeaponCreated once Weapon exists; it also attaches a WeaponAudioController that points back to
 * this loader. Clear destroys the weapon and raises the destroyed event only if a weapon existed.
 */
using Common.Game;
using GameClient.Managers;
using GameClient.Audio;
using GameClient.Inventory.Controllers;
using GameClient.Inventory.Weapons;
using GameClient.Pools;
using GameClient.Resources;
using UnityEngine;

namespace GameClient.Inventory.Loaders
{
    public abstract class WeaponLoader : ItemLoader
    {
        public delegate void WeaponChange(WeaponLoader weaponLoader);

        public event WeaponChange OnWeaponCreated;
        public event WeaponChange OnWeaponDestroyed;
        
        public abstract string WeaponShotEffectName { get; }

        public abstract void ApplyDefaultPosition();

        public abstract void SetRagdollEnabled(bool enabled);

        /// <summary>
        /// Handlers run before the audio controller is added. Weapon must be non-null here.
        /// </summary>
        protected void WeaponCreated() {
            if (OnWeaponCreated != null) {
                OnWeaponCreated(this);
            }
            Weapon.AddComponent<WeaponAudioController>().weaponLoader = this;
        }

        /// <summary>
        /// One clip handle is created per description sound event, in the same order. The shot clip
        /// is registered with the description's variation count.
        /// </summary>
        protected virtual void InitSound()
        {
            soundEventClips = new AudioClipHandle[Description.soundEvents.Length];
            for (int i = 0; i < Description.soundEvents.Length; ++i)
            {
                soundEventClips[i] = AudioClipStore.Add(Description.soundEvents[i], ResourceType.Weapon, 1, false);
            }

            ShotAudioClip = AudioClipStore.Add(Description.weaponShotSoundEffect, ResourceType.Weapon, Description.weaponShotSoundEffectVariations, false);
        }

        protected void WeaponDestroyed()
        {
            if (OnWeaponDestroyed != null)
            {
                OnWeaponDestroyed(this);
            }
        }

        /// <summary>
        /// Description is nulled too, so the next load must set it again.
        /// </summary>
        protected virtual void Clear() {
            if (Weapon != null) {
                Destroy(Weapon);
                Weapon = null;
                WeaponDestroyed();   
            }
            
            WeaponShotEffectTransform = null;
            Animator = null;
            Description = null;
        }

        public AudioEvent ShotAudioEvent;
        
        protected AudioClipHandle ShotAudioClip;
        protected AudioClipHandle[] soundEventClips;
        /// <summary>
        /// Indexed by WeaponAudioController.SoundEvent and filled by subclass InitSound overrides.
        /// </summary>
        public AudioEvent[] soundEvents;

        public WeaponShotEffectPoolItemController shotEffect;
        
        public GameObject Weapon { get; protected set; }

        public Transform WeaponShotEffectTransform { get; protected set; }

        public Transform WeaponShellEffectTransform { get; protected set; }

        public Animator Animator { get; protected set; }

        public WeaponModelDescription Description { get; protected set; }

        public int BaseLayerIndex { get; protected set; }

        public int ReloadLayerIndex { get; protected set; }

        public int ShotLayerIndex { get; protected set; }

        public int WeaponType { get; protected set; } 

        /// <summary>
        /// Indicates if IK should be enabled.
        /// </summary>
        public bool IkActive { get; set; }
    }
}
