/*
 * Copies the current game state into the avatar descriptions held by the avatar manager on each
 * frame update. For each state table in turn (transformation, look, velocity, weapon, health,
 * character and knife state), every row is matched to an avatar by a linear scan for the same id,
 * and its fields are copied; rows with no matching avatar are skipped. Weapon-change rows are
 * matched through the avatar's current weapon instead, so they rely on the weapon section running
 * first. A per-avatar pass then derives quick-time-event flags, the equipped item and the last
 * shot time, and a final step fills the shot tick and ammo for the local avatar.
 */
#region using

using BEPUutilities;
using Common;
using ES;
using Common.Game;
using UnityEngine;

#endregion

namespace GameClient.Managers.Game
{
    public class ComponentManager : Manager
    {
        #region Implementation Details
        public ComponentManager(GameMatch gameMatch) : base(gameMatch) {
            name = "ComponentManager";
            // Fetched only once, so FrameUpdate keeps writing into whichever avatar manager the
            // match returned at construction time.
            avatarManager = gameMatch.GetAvatarManager();
        }
        #endregion

        #region fields

        AvatarManager avatarManager;

        #endregion

        #region Functions

        override public void FrameUpdate()
        {
            // The code treats ids[i] and data[i] of each table as the same row, in both the state
            // tables and the avatar table.
            GameStateTables tables = this.gameMatch.gamestate.tables;
            Table<AvatarManager.AvatarDescriptionHandle> avatarTable = avatarManager.handles.avatarTable;

            // Shared by every section below, and each section resets them before use.
            int avatarIndex, stateIndex;

            //----------------------------------------------------------------
            // transformation

            stateIndex = 0;
            avatarIndex = 0;

            // The cost is state rows times avatars: with 3 transformation rows and 4 avatars,
            // there are at most 12 id comparisons.
            while (stateIndex < tables.transformation.count)
            {
                // Restarted for every state row, so the two tables need not share any order.
                avatarIndex = 0; 
                while (avatarIndex < avatarTable.count && avatarTable.ids[avatarIndex] != tables.transformation.ids[stateIndex]) avatarIndex++;

                // The scan stops at count when no avatar has this id, as for an entity that is not
                // an avatar, and such rows are ignored.
                if (avatarIndex < avatarTable.count)
                {
                    avatarTable.data[avatarIndex].avatarDescription.gsPosition.x = tables.transformation.data[stateIndex].position.X;
                    avatarTable.data[avatarIndex].avatarDescription.gsPosition.y = tables.transformation.data[stateIndex].position.Y;
                    avatarTable.data[avatarIndex].avatarDescription.gsPosition.z = tables.transformation.data[stateIndex].position.Z;

                    avatarTable.data[avatarIndex].avatarDescription.gsRotation.x = tables.transformation.data[stateIndex].rotation.X;
                    avatarTable.data[avatarIndex].avatarDescription.gsRotation.y = tables.transformation.data[stateIndex].rotation.Y;
                    avatarTable.data[avatarIndex].avatarDescription.gsRotation.z = tables.transformation.data[stateIndex].rotation.Z;
                    avatarTable.data[avatarIndex].avatarDescription.gsRotation.w = tables.transformation.data[stateIndex].rotation.W;
                }

                stateIndex++; avatarIndex++;
            }

            //----------------------------------------------------------------
            // look

            stateIndex = 0;
            avatarIndex = 0;

            // Uses the same id scan as above, and the look direction is copied as four components,
            // W included.
            while (stateIndex < tables.look.count)
            {
                avatarIndex = 0;
                while (avatarIndex < avatarTable.count && avatarTable.ids[avatarIndex] != tables.look.ids[stateIndex]) avatarIndex++;

                if (avatarIndex < avatarTable.count)
                {
                    avatarTable.data[avatarIndex].avatarDescription.look.x = tables.look.data[stateIndex].dir.X;
                    avatarTable.data[avatarIndex].avatarDescription.look.y = tables.look.data[stateIndex].dir.Y;
                    avatarTable.data[avatarIndex].avatarDescription.look.z = tables.look.data[stateIndex].dir.Z;
                    avatarTable.data[avatarIndex].avatarDescription.look.w = tables.look.data[stateIndex].dir.W;
                }

                stateIndex++; avatarIndex++;
            }

            //----------------------------------------------------------------
            // bodyVelocity

            stateIndex = 0;
            avatarIndex = 0;

            // Only the linear part of the body velocity is taken.
            while (stateIndex < tables.bodyVelocity.count)
            {
                avatarIndex = 0;
                while (avatarIndex < avatarTable.count && avatarTable.ids[avatarIndex] != tables.bodyVelocity.ids[stateIndex]) avatarIndex++;

                if (avatarIndex < avatarTable.count)
                {
                    avatarTable.data[avatarIndex].avatarDescription.velocity.x = tables.bodyVelocity.data[stateIndex].linearVelocity.X;
                    avatarTable.data[avatarIndex].avatarDescription.velocity.y = tables.bodyVelocity.data[stateIndex].linearVelocity.Y;
                    avatarTable.data[avatarIndex].avatarDescription.velocity.z = tables.bodyVelocity.data[stateIndex].linearVelocity.Z;
                }

                stateIndex++; avatarIndex++;
            }

            //----------------------------------------------------------------
            // currentWeapon

            stateIndex = 0;
            avatarIndex = 0;

            // Must stay ahead of the weapon-change section and the equipped-item lookup below,
            // which both key on the currentWeapon written here; placed after them, those would use
            // the previous frame's weapon.
            while (stateIndex < tables.currentWeapon.count)
            {
                avatarIndex = 0; 
                while (avatarIndex < avatarTable.count && avatarTable.ids[avatarIndex] != tables.currentWeapon.ids[stateIndex]) avatarIndex++;

                if (avatarIndex < avatarTable.count)
                {
                    avatarTable.data[avatarIndex].avatarDescription.currentWeapon = tables.currentWeapon.data[stateIndex].weapon;
                }

                stateIndex++; avatarIndex++;
            }

            //----------------------------------------------------------------
            // health

            stateIndex = 0;
            avatarIndex = 0;

            // Health and character-state rows are stored whole, not field by field.
            while (stateIndex < tables.health.count)
            {
                avatarIndex = 0; 
                while (avatarIndex < avatarTable.count && avatarTable.ids[avatarIndex] != tables.health.ids[stateIndex]) avatarIndex++;

                if (avatarIndex < avatarTable.count)
                {
                    avatarTable.data[avatarIndex].avatarDescription.health = tables.health.data[stateIndex];
                }

                stateIndex++; avatarIndex++;
            }

            //----------------------------------------------------------------
            // characterState

            stateIndex = 0;
            avatarIndex = 0;

            while (stateIndex < tables.characterState.count)
            {
                avatarIndex = 0; 
                while (avatarIndex < avatarTable.count && avatarTable.ids[avatarIndex] != tables.characterState.ids[stateIndex]) avatarIndex++;

                if (avatarIndex < avatarTable.count)
                {
                    avatarTable.data[avatarIndex].avatarDescription.characterState = tables.characterState.data[stateIndex];
                }

                stateIndex++; avatarIndex++;
            }

            //----------------------------------------------------------------
            // knifeState 

            stateIndex = 0;
            avatarIndex = 0;

            while (stateIndex < tables.knifeState.count)
            {
                avatarIndex = 0; 
                while (avatarIndex < avatarTable.count && avatarTable.ids[avatarIndex] != tables.knifeState.ids[stateIndex]) avatarIndex++;

                if (avatarIndex < avatarTable.count)
                {
                    avatarTable.data[avatarIndex].avatarDescription.knifeState = tables.knifeState.data[stateIndex].state;
                    avatarTable.data[avatarIndex].avatarDescription.grenadeState = tables.grenadeState.data[stateIndex].state;
                }

                stateIndex++; avatarIndex++;
            }

            //----------------------------------------------------------------
            // changing weapon state 

            for (stateIndex = 0; stateIndex < tables.changingWeapon.count; stateIndex++)
            {
                // The empty-bodied loop is the search itself: it compares the avatar's current
                // weapon, not its own id, with the row id, so a weapon-change row keyed by a
                // weapon reaches the avatar now holding it, and the first such avatar wins.
                for (avatarIndex = 0; avatarIndex < avatarTable.count && avatarTable.data[avatarIndex].avatarDescription.currentWeapon != tables.changingWeapon.ids[stateIndex]; avatarIndex++)
                {
                }

                // When no avatar holds that weapon, the row is skipped and every avatar keeps its
                // previous changing and reloading values.
                if (avatarIndex < avatarTable.count)
                {
                    avatarTable.data[avatarIndex].avatarDescription.changingWeaponState = tables.changingWeapon.data[stateIndex].state;
                    avatarTable.data[avatarIndex].avatarDescription.reloadingState = tables.reloading.data[stateIndex].state;
                    avatarTable.data[avatarIndex].avatarDescription.reloadingEndTime = tables.reloading.data[stateIndex].endTime;
                }
            }

            //----------------------------------------------------------------
            // QTE fight 

            for (avatarIndex = 0; avatarIndex < avatarTable.count; avatarIndex++)
            {
                // Presence flags that are true only while the table holds a row for this avatar's
                // id; they are recomputed every frame, so they clear when the row goes away.
                avatarTable.data[avatarIndex].avatarDescription.qteFight = tables.qteFight.Exists(avatarTable.ids[avatarIndex]);
                avatarTable.data[avatarIndex].avatarDescription.qteResult = tables.qteResult.Exists(avatarTable.ids[avatarIndex]);
 
                // Looks up the equipped-item row keyed by the current weapon set earlier this
                // frame and keeps only its item.
                avatarTable.data[avatarIndex].avatarDescription.currentWeaponItemId = tables.equippedItem.GetCopy(avatarTable.data[avatarIndex].avatarDescription.currentWeapon).item;

                // Reset first so an avatar with no shot-effect row reports 0 rather than an old
                // time.
                avatarTable.data[avatarIndex].avatarDescription.lastShotTime = 0;

                // Every row is visited and later matches overwrite earlier ones: rows for this
                // shooter with shot times 10 and then 14 leave 14, the last in table order.
                for (stateIndex = 0; stateIndex < tables.weaponShotEffect.count; stateIndex++)
                {
                    if (tables.weaponShotEffect.data[stateIndex].shooter != avatarTable.ids[avatarIndex]) continue;

                    avatarTable.data[avatarIndex].avatarDescription.lastShotTime = tables.weaponShotEffect.data[stateIndex].shotTime;
                }
            }

            //----------------------------------------------------------------
            // LocalAvatarDescription

            if (avatarManager.LocalAvatarDescription != null)
            {
                // Takes the tick of the shot table's last row; with an empty table, lastShotTick
                // keeps its previous value.
                if (tables.shot.count > 0)
                {
                    avatarManager.LocalAvatarDescription.lastShotTick = tables.shot.data[tables.shot.count - 1].tick;
                }
                // The ammo row of the current weapon (the table holds every avatar's weapons).
                var ammo = tables.weaponAmmo.GetCopy(avatarManager.LocalAvatarDescription.currentWeapon);
                avatarManager.LocalAvatarDescription.weaponAmmo = ammo.ammoInClip;
                avatarManager.LocalAvatarDescription.weaponAmmoInInventory = ammo.ammoInInventory;
            }
        }

        #endregion
    }
}
