/*
 * Holds a weapon loader reference and a helper that asks an EffectManager to create a weapon
 * shot-effect particle pool for a named effect. Empty or null names are skipped.
 */
using UnityEngine;

using GameClient.Managers.Game;

namespace GameClient.Inventory.Loaders
{
	using Resources;

	public class WeaponShotEffectPoolLoader : MonoBehaviour
    {
        public WeaponLoader weaponLoader;

        #region MonoBehaviour
        private void Update()
        {
        }
        #endregion

        private void CreatePool(string effectName, bool isFirstPerson, EffectManager effectManager)
        {
            if (string.IsNullOrEmpty(effectName) == true)
            {
                return;
            }

            effectManager.CreateWeaponParticlesShotEffectPool(effectName, isFirstPerson);
        }
    }
}
