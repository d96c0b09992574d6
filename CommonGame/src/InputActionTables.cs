/*
 * Collects the tables for player input actions in one table set. These cover item, beacon,
 * weapon-change, knife, suicide, grenade, mine and quick-time actions, plus movement, stance,
 * move, aim, reload and shot actions. The set also holds one entity ID range for actions.
 */
using System;
using ES;
using BEPUutilities;

namespace Common.Game
{
    public class InputActionTables : TableSet<InputActionTables>
    {
        public Table<PlaceBeacon> placeBeacon;
        public Table<TakeDropAction> takeDropAction;
        public Table<StartChangingWeapon> startChangingWeapon;
        public Table<KnifeAction> knifeAction;
        public Table<Suicide> suicide;

        /// <summary>
        /// Of these tables, only grenade throws and mine placements are marked DontPack.
        /// </summary>
        [DontPack]
        public Table<ThrowGrenade> throwGrenade;

        [DontPack]
        public Table<PlaceMine> placeMine;
        public Table<QteAction> qteAction;

        /// <summary>
        /// Starting the range at 1 keeps zero out of action entity IDs.
        /// </summary>
        [Range(1, ulong.MaxValue)]
        public EIDRange actionEntity;
        public Table<InputAction> inputAction;
        public Table<MoveAction> moveAction;
        public Table<ChangeBodyState> changeBodyState;
        public Table<ChangeMoveState> changeMoveState;
        public Table<ChangeAimState> changeAimState;
        public Table<StartReloadingWeapon> startReloadingWeapon;
        public Table<CancelReloadingWeapon> cancelReloadingWeapon;
        public Table<ShotAction> shotAction;
    }
}
