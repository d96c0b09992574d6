/*
 * Base for weapon animation controllers: holds the weapon loader that subclasses animate, plus a
 * shot hook that does nothing by default.
 */
using GameClient.Inventory.Loaders;
using UnityEngine;

namespace GameClient.Inventory.Controllers
{
    public abstract class WeaponAnimationController : MonoBehaviour
    {
        protected WeaponLoader weaponLoader;

        public virtual void SetWeaponLoader(WeaponLoader loader)
        {
            this.weaponLoader = loader;
        }

        public virtual void PlayShotAnimation()
        {
        }
    }
}
