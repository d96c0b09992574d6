/*
 * Shows how much ammo is in the local avatar's clip. The label is rewritten only when the count
 * changes, using a cached string indexed by that count.
 */
using GameClient.Managers;
using GameClient.Player;
using UnityEngine;
using UnityEngine.UI;

namespace GameClient.UI.HUD.WeaponAmmo
{
    public class WeaponAmmoInClip : MonoBehaviour
    {
        private Text text;
        private AvatarDescription avatarDescription;

        private uint weaponAmmo;

        private void Awake()
        {
            text = GetComponent<Text>();
        }

        private void Update()
        {
            // An ID of 0 means there is no local avatar yet, so nothing is read.
            if (GameMatch.instance.localAvatarID == 0)
                return;

            if (avatarDescription == null)
                avatarDescription = GameMatch.instance.GetAvatarManager().LocalAvatarDescription;

            // weaponAmmo starts at 0, so the label is first written when the ammo differs from 0.
            if (weaponAmmo != avatarDescription.weaponAmmo)
            {
                weaponAmmo = avatarDescription.weaponAmmo;
                text.text = GuiManager.cachedText[(int) weaponAmmo];
            }
        }
    }
}
