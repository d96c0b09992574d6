/*
 * Decides each frame, for every avatar in AvatarManager's avatar table, which weapon model is
 * visible and which has inverse kinematics active. A weapon is hidden during a QTE fight or
 * result, an active knife or a grenade swing. IK is on only while neither a weapon change nor a
 * reload is running. For a non-default local avatar, the resulting current weapon and hidden state
 * are passed back to AvatarManager.
 */
using Common;
using Common.Game;
using ES;
using GameClient.Player;
using GameClient.UI;
using UnityEngine;
using Object = UnityEngine.Object;

namespace GameClient.Managers.Game
{
    /// <summary>
    /// Manager for fps game processing weapon changing inlcude change between weapon, grenade and knife
    /// </summary>
    public class WeaponChangeManager : GameClient.Managers.Game.Manager
    {
        readonly AvatarManager avatarManager;

        public WeaponChangeManager(GameMatch gameMatch) : base(gameMatch)
        {
            name = "WeaponChangeManager";
            avatarManager = gameMatch.GetAvatarManager();
        }

        public override void FrameUpdate()
        {
            for (var i = 0; i < avatarManager.handles.avatarTable.count; i++)
            {
                var description = avatarManager.handles.avatarTable.data[i].avatarDescription;
                var hideWeapon = description.qteFight || description.qteResult || description.knifeState == KnifeState.State.Active ||
                                 description.grenadeState == GrenadeState.State.Swing;
                var canReload = description.changingWeaponState == ChangingWeapon.State.Inactive &&
                                description.reloadingState == Reloading.State.Inactive;
                // Default avatars use only their first weapon description, which must exist, and
                // skip the local-avatar update.
                if (description.isDefault)
                {
                    description.weaponDescriptions[0].WeaponEnabled = !hideWeapon;
                    description.weaponDescriptions[0].weaponLoader.IkActive = canReload;
                }
                else
                {
                    foreach (var weaponDescription in description.weaponDescriptions)
                    {
                        // Only the description matching currentWeaponItemId can be shown or get
                        // IK, and all others are turned off; the matching loader's WeaponType
                        // becomes the avatar's weaponType.
                        var active = weaponDescription.id == description.currentWeaponItemId;
                        weaponDescription.WeaponEnabled = active && !hideWeapon;
                        weaponDescription.weaponLoader.IkActive = active && canReload;
                        if (active)
                        {
                            description.weaponType = weaponDescription.weaponLoader.WeaponType;
                        }
                    }

                    if (description.isLocalAvatar)
                    {
                        avatarManager.SetLocalAvatarCurrentWeapon(description.currentWeaponItemId, hideWeapon);
                    }
                }
            }
        }
    }
}
