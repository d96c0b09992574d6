using System.Linq;
using BEPUutilities;
using Common.Debug;

namespace Common.Game
{
    public partial class GameState
    {
        public enum WeaponState
        {
            BrandNew,
            Worn,
            Broken
        }
        public delegate void CardModificatorDelegate(ref CharacterSheetParams charSheetParams);
        public delegate void CardFieldProcessorDelegate(ref CharacterSheetParams charSheetParams, float value);

        private struct _InputActionsInternal
        {
            public GameState gs;
            public Commands.Command command;
            public Input.Buttons prevButtons;


        }

        /// <summary>
        /// Picks a free spawn zone and a free point in it, then queues avatar creation for the
        /// client. Zone order is own team's newest capture, then neutral, then enemy-owned, then
        /// any free zone. Returns early with a log if no zone or point is found.
        /// </summary>
        public void RespawnClientAvatar(ulong clientID, ref RespawnAvatar respawnAvatar, ref Client client, GameStateTables tables)
        {
            // Recomputes occupancy flags for every zone and point. It first clears all zones, then
            // rebuilds them from current transforms.
            if (needOccupiedRefresh)
            {
                spawnZoneQuery.Exec(this, tables, delegate(GameState gs2, ulong spawnID, ref SpawnZone spawn)
                {
                    spawn.occupied = false;
                });

                spawnPointQuery.Exec(this, tables, tables, delegate(GameState gs2, ulong pointId, ref SpawnPoint point, ulong zoneId, ref SpawnZone zone)
                {
                    Vector3 pointPos = point.position;
                    bool pointOccupied = false;
                    bool hasTransform = false;

                    transformQuery.Exec (gs2, tables, delegate (GameState gs3, ulong trId, ref Transformation tr) {
                        // A point counts as occupied when any transform is within sqrt(3), about
                        // 1.73 units; 3 is the squared distance.
                        pointOccupied |= Vector3.DistanceSquared (pointPos, tr.position) < 3;
                        hasTransform  = true;
                    });

                    point.occupied = pointOccupied;
                    // Zones were cleared to false above, so this AND keeps them false. Only the
                    // no-transform case below also writes false.
                    zone.occupied &= point.occupied;

                    if (!hasTransform)
                    {
                        zone.occupied = false;
                    }
                });


                needOccupiedRefresh = false;
            }

            ulong clientTeam = client.team;

            // phase 0: find a spawn zone
            ulong curZoneID = 0;

            int captureTime = -1;
            spawnZoneQuery.Exec(this, tables, delegate(GameState gs2, ulong spawnID, ref SpawnZone spawn)
            {
                // Keeps the own-team zone with the highest captureTime. Starting at -1 lets a
                // captureTime of 0 qualify.
                if (spawn.team == clientTeam && spawn.captureTime > captureTime && 
                    !spawn.occupied && IsSpawnAvailable(gs2, spawn, clientTeam))
                {
                    captureTime = spawn.captureTime;
                    curZoneID = spawnID;
                }
            });

            // Id 0 means nothing was picked, so zone ids are assumed to be nonzero.
            if (curZoneID == 0) {
                // select the neutral spawn furthest from the enemy spawns
                // if there are no enemy spawns, then select a random neutral one

                ulong furthestZoneID = 0;
                float furthestDist = 0;

                int neutralSpawnCount = 0;

                spawnZoneQuery.Exec (this, tables, delegate (GameState gs2, ulong neutralID, ref SpawnZone neutralSpawn) {
                    // A neutral zone here is one with team 0 that has never been captured.
                    if (neutralSpawn.team != 0) return;
                    if (neutralSpawn.captureTime != 0) return;
                    if (neutralSpawn.occupied) { return; }
                    if (!IsSpawnAvailable (gs2, neutralSpawn, clientTeam)) { return; }

                    Vector3 neutralSpawnPosition = neutralSpawn.position;

                    spawnZoneQuery.Exec(gs2, tables, delegate(GameState gs3, ulong enemyId, ref SpawnZone enemySpawn) {
                        if (enemySpawn.team == 0) return;
                        if (enemySpawn.team == clientTeam) return;
                        // here we know it's an enemy spawn

                        float neutralAndEnemyDistSqr = Vector3.DistanceSquared (enemySpawn.position, neutralSpawnPosition);

                        // furthestDist is shared across all neutral zones. The winner is therefore
                        // the neutral zone with the single largest squared distance to any one
                        // enemy zone, not to the nearest one.
                        if (neutralAndEnemyDistSqr <= furthestDist) return;
                        // this is the furthest spawn 

                        furthestDist = neutralAndEnemyDistSqr;
                        furthestZoneID = neutralID;
                    });
                    // Counted even when no enemy zone exists, so the random fallback below still
                    // has candidates.
                    neutralSpawnCount++;
                });

                if (furthestZoneID != 0)
                {
                    // select the furthest spawn
                    curZoneID = furthestZoneID;
                }
                else if (neutralSpawnCount > 0)
                {
                    // Turns the count into a random index. This assumes NextRandomInt(n) returns
                    // 0..n-1, and the countdown below hits 0 at that index. The filters must match
                    // the counting pass exactly, or the index shifts.
                    neutralSpawnCount = NextRandomInt(neutralSpawnCount);
                    // randomly select a spawn
                    spawnZoneQuery.Exec(this, tables, delegate(GameState gs2, ulong neutralID, ref SpawnZone neutralSpawn) {
                        if (neutralSpawn.team != 0) return;
                        if (neutralSpawn.captureTime != 0) return;
                        if (neutralSpawn.occupied) { return; }
                        if (!IsSpawnAvailable(gs2, neutralSpawn, clientTeam)) { return; }

                        if (neutralSpawnCount == 0)
                        {
                            curZoneID = neutralID;
                        }
                        neutralSpawnCount--;
                    });
                }

            }


            // Falls back to enemy-owned zones that are free, ranked by distance from enemy
            // avatars.
            if (curZoneID == 0)
            {

                ulong furthestZoneID = 0;
                float furthestDist = 0;
                int enemySpawnZoneCount = 0;

                spawnZoneQuery.Exec(this, tables, delegate(GameState gs2, ulong spawnID, ref SpawnZone spawn) {
                    if (spawn.team == 0 || spawn.team == clientTeam) return;
                    if (spawn.occupied) { return; }
                    if (!IsSpawnAvailable(gs2, spawn, clientTeam)) { return; }

                    Vector3 spawnPosition = spawn.position;

                    // With no enemy avatars alive, furthestZoneID stays 0 and the random pick
                    // below is used instead.
                    avatarQuery.Exec(gs2, tables, delegate(GameState gs3, ulong avatarId, ref Transformation transformation, ref Avatar avatar) {
                        if (avatar.team == clientTeam) return;

                        float spawnAndAvatarDist = Vector3.DistanceSquared(transformation.position, spawnPosition);
                        if (spawnAndAvatarDist <= furthestDist) return;

                        furthestDist = spawnAndAvatarDist;
                        furthestZoneID = spawnID;
                    });

                    enemySpawnZoneCount++;
                });

                if (furthestZoneID != 0)
                {
                    // select the furthest spawn
                    curZoneID = furthestZoneID;
                }
                else if (enemySpawnZoneCount > 0)
                {
                    enemySpawnZoneCount = NextRandomInt(enemySpawnZoneCount);
                    // randomly select a spawn
                    spawnZoneQuery.Exec(this, tables, delegate(GameState gs2, ulong spawnID, ref SpawnZone spawn) {
                        if (spawn.team == 0 || spawn.team == clientTeam) return;
                        if (spawn.occupied) { return; }
                        if (!IsSpawnAvailable(gs2, spawn, clientTeam)) { return; }

                        if (enemySpawnZoneCount == 0)
                        {
                            curZoneID = spawnID;
                        }
                        enemySpawnZoneCount--;
                    });
                }
            }

            // Last resort: any unoccupied zone, ignoring team and IsSpawnAvailable.
            if (curZoneID == 0)
            {
                ulong furthestZoneID = 0;
                float furthestDist   = 0;
                int   enemyCount     = 0;

                spawnZoneQuery.Exec(this, tables, delegate(GameState gs2, ulong spawnID, ref SpawnZone spawn) {
                    if (spawn.occupied) { return; }

                    Vector3 spawnPosition = spawn.position;

                    avatarQuery.Exec(gs2, tables, delegate(GameState gs3, ulong avatarId, ref Transformation transformation, ref Avatar avatar) {
                        if (avatar.team == clientTeam) return;

                        float spawnAndAvatarDist = Vector3.DistanceSquared(transformation.position, spawnPosition);
                        if (spawnAndAvatarDist <= furthestDist) return;

                        furthestDist = spawnAndAvatarDist;
                        furthestZoneID = spawnID;
                    });

                    // Despite its name, this counts candidate zones, not enemies.
                    enemyCount++;
                });

                if (furthestZoneID != 0)
                {
                    // select the furthest spawn
                    curZoneID = furthestZoneID;
                }
                else if (enemyCount > 0)
                {
                    enemyCount = NextRandomInt(enemyCount);
                    // randomly select a spawn
                    spawnZoneQuery.Exec(this, tables, delegate(GameState gs2, ulong spawnID, ref SpawnZone spawn) {
                        if (spawn.occupied) { return; }

                        if (enemyCount == 0)
                        {
                            curZoneID = spawnID;
                        }
                        enemyCount--;
                    });
                }

            }

            if (curZoneID == 0)
            {
                // The client is not respawned this call. allowRespawn and the deleter entry are
                // left in place.
                Log.Warning(LogTag.Authority, "Could not find spawn zone", 0);
                return;
            }

            // randomly pick a spawn point in this zone

            // phase 0: count spawn points in the zone
            int spawnPointCount = 0;
            ulong selectedPointId = 0;
            // spawnPointQuery yields each point together with its owning zone, so the zone id
            // filters points to curZoneID.
            spawnPointQuery.Exec(this, tables, tables, delegate(GameState gs2, ulong pointID, ref SpawnPoint point, ulong zoneID, ref SpawnZone zone) {
                if (zoneID != curZoneID) { return; }
                if (point.occupied) { return; }

                spawnPointCount++;
            });


            // phase 1: pick one of them
            if (spawnPointCount > 0)
            {

                // pick any
                spawnPointCount = NextRandomInt(spawnPointCount);
                spawnPointQuery.Exec(this, tables, tables, delegate(GameState gs2, ulong pointID, ref SpawnPoint point, ulong zoneID, ref SpawnZone zone) {
                    if (zoneID != curZoneID) { return; }
                    if (point.occupied) { return; }

                    // Same countdown pick as for zones. The skip filters must stay identical to
                    // the counting pass above.
                    if (spawnPointCount == 0)
                    {
                        selectedPointId = pointID;
                    }
                    spawnPointCount--;
                });

            }

            // if there are no good spawn points, then don't spawn

            if (selectedPointId == 0)
            {
                // Reached when the chosen zone has no free points, since a zone stays free while
                // any of its points is free.
                Log.Fatal(LogTag.Authority, "Could not find spawn point", 0);
                return;
            }

            // Takes a copy, then writes it back with AddReplace, so the occupied flag persists in
            // the table.
            SpawnPoint selectedPoint = tables.spawnPoint.GetCopy(selectedPointId);
            selectedPoint.occupied = true;
            tables.spawnPoint.AddReplace(selectedPointId, ref selectedPoint);

            // determine if the zone is occupied
            bool tmpZoneOccupied = true; // assume that all points are occupied and unset this value
            // Re-derives the zone flag after marking the point. A zone is occupied only if all its
            // points are.
            spawnPointQuery.Exec(this, tables, tables, delegate(GameState gs2, ulong pointId, ref SpawnPoint point, ulong zoneId, ref SpawnZone zone) {
                if (zoneId != curZoneID) { return; }

                tmpZoneOccupied &= point.occupied; // curZone is occupied only if every point in it is occupied

                zone.occupied = tmpZoneOccupied;

            });

            // selectedPoint is a local copy, so its position and rotation are still valid here.
            tables.createAvatar.Add(clientID, new CreateAvatar()
            {
                team = client.team,
                position = selectedPoint.position,
                rotation = selectedPoint.rotation,
            });

            matchState.updateTotalAndBestScore.AddReplace(clientID);
            tables.allowRespawn.Delete(clientID);
            // Runs after the avatar request is queued and respawn permission is removed.
            deleter.Delete(clientID);
        }




    }
}
