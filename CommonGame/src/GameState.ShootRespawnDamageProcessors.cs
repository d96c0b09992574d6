using System;
using System.Collections.Generic;
using System.Linq;
using BEPUutilities;
using ES;

namespace Common.Game
{
    public partial class GameState
    {
        [ProcessorMaker(ProcessorName.WeaponTriggers)]
        public static Action<GameState> MakeProcessorWeaponTriggers(QueryExecutor queryExecutor)
        {
            var triggerQuery = new Query()
                .Join<InputActionTables>()
                .Components(ts => ts.shotAction, ts => ts.inputAction)
                .Join<GameStateTables>(ts => ts.inputAction, c => c.character)
                .Components(ts => ts.currentWeapon)
                .Join<GameStateTables>(ts => ts.currentWeapon, c => c.weapon)
                .Components(ts => ts.weaponTrigger)
                .Prepare(queryExecutor);

            var clearTriggerQuery = new Query()
                .Join<GameStateTables>()
                .Components(ts => ts.weaponTrigger)
                .Prepare(queryExecutor);

            // Order inside this step matters: every trigger is first reset to not-pressed and only
            // then re-pressed from this tick's input. A press therefore lasts exactly one tick
            // unless the input repeats it.
            return (gamestate) =>
            {
                // The shot table holds only the current tick's shots. It is emptied here before
                // shooting adds new rows later in the tick.
                gamestate.tables.shot.Clear();

                var now = gamestate.Time;

                var shotEffectDuration = 1.ToTicks();
                // Shot effects live for one second of ticks. With shotTime 100 and a duration of
                // 60 ticks, the effect is removed once now reaches 160.
                gamestate.tables.weaponShotEffect.RemoveAll(c => c.shotTime + shotEffectDuration <= now);

                var hitEffectDuration = 1.ToTicks();
                gamestate.tables.weaponHitEffect.RemoveAll(c => c.shotTime + hitEffectDuration <= now);

                // Every weapon trigger in the table is cleared, including triggers whose character
                // sent no input this tick.
#if REPEATED_COPY
                clearTriggerQuery.Exec(gamestate,
                    gamestate.tables,
                    (GameState gamestate, ref EmptyIdComponent id, int index, WeaponTrigger trigger) =>
                    {
                        trigger.pressed = false;
                        gamestate.tables.weaponTrigger.AddReplace(id.Id, ref trigger);
                    });

                triggerQuery.Exec(
                    gamestate,
                    gamestate.inputActions,
                    gamestate.tables,
                    gamestate.tables,
                    (GameState gamestate, ref EmptyIdComponent id, int index, ShotAction shotAction, InputAction inputAction, CurrentWeapon currentWeapon, WeaponTrigger trigger) =>
                    {
                        // Only the Press bit of the shot action sets the trigger. Other shot
                        // action bits leave the trigger released.
                        if ((shotAction._Actions & ShotActions.Press) != 0)
                        {
                            trigger.pressed = true;
                            // The trigger row is keyed by the weapon id from CurrentWeapon, not by
                            // the character id, because weaponTrigger is joined on the weapon.
                            gamestate.tables.weaponTrigger.AddReplace(currentWeapon.weapon, ref trigger);
                        }
                    });
#else
                clearTriggerQuery.Exec(gamestate, gamestate.tables, ProcessWeaponTriggerBeforeTrigger);
                triggerQuery.Exec(gamestate, gamestate.inputActions, gamestate.tables, gamestate.tables, ProcessWeaponTriggerTrigger);
#endif
            };
        }

        [ProcessorMaker(ProcessorName.WeaponDirection)]
        public static Action<GameState> MakeProcessorWeaponDirection(QueryExecutor queryExecutor)
        {
            var weaponDirectionQuery = new Query()
                .Join<InputActionTables>()
                .Components(ts => ts.moveAction, ts => ts.inputAction)
                .Join<GameStateTables>(ts => ts.inputAction, c => c.character)
                .Components(ts => ts.transformation, ts => ts.look, ts => ts.characterSheetParams, ts => ts.barrelDirection, ts => ts.spreadState, ts => ts.viewKickState, ts => ts.gunKickState)
                .Prepare(queryExecutor);

#if REPEATED_COPY
            return (gamestate) =>
            {
                weaponDirectionQuery.Exec(
                    gamestate,
                    gamestate.inputActions,
                    gamestate.tables,
                    (GameState gamestate, ref EmptyIdComponent id, int index, MoveAction moveAction, InputAction inputAction, Transformation t, Look l, CharacterSheetParams c, BarrelDirection b, SpreadState sp, ViewKickState vk, GunKickState gk) =>
                    {
                        // The body rotation is rebuilt from look plus view kick each tick, and it
                        // is written into the query's Transformation argument.
                        CharacterUtil.CalculateLookTransform(l, vk, out t.rotation);
                        RotationUtil.GetLocalZXY(c.gunRotationAxis1, c.gunRotationAxis2, out b.z, out b.x, out b.y);
                        // Gun kick rotates only the forward (z) axis of the barrel. The x and y
                        // axes stay as computed from the gun rotation axes.
                        Quaternion.Transform(ref b.z, ref gk.rotation, out b.z);
                        // Spread is applied last, on top of the kicked forward axis, using the
                        // stored last spread direction and distance.
                        CharacterUtil.SpreadBarrel(ref b.z, ref b.x, ref b.y, ref sp.lastDir, out b.z, sp.lastDist);
                        gamestate.tables.transformation.AddReplace(inputAction.character, ref t);
                        gamestate.tables.barrelDirection.AddReplace(inputAction.character, ref b);
                    });
            };
#else
            return (gamestate) => weaponDirectionQuery.Exec(gamestate, gamestate.inputActions, gamestate.tables, ProcessUpdateBarrelDirection);
#endif
        }

        [ProcessorMaker(ProcessorName.WeaponShooting)]
        public static Action<GameState> MakeProcessorWeaponShooting(QueryExecutor queryExecutor)
        {
            var weaponShotQuery = new Query()
                .Join<GameStateTables>()
                .Components(ts => ts.characterSheetParams, ts => ts.barrelDirection, ts => ts.rngState, ts => ts.endurance, ts => ts.currentWeapon)
                .Join<GameStateTables>(ts => ts.currentWeapon, c => c.weapon)
                .Components(ts => ts.weapon, ts => ts.weaponTrigger, ts => ts.weaponAmmo, ts => ts.equippedItem)
                .Prepare(queryExecutor);

            return (gamestate) =>
            {
                var time = gamestate.Time;

#if REPEATED_COPY
                weaponShotQuery.Exec(
                    gamestate,
                    gamestate.tables,
                    gamestate.tables,
                    (GameState gamestate, ref EmptyIdComponent id, int index, CharacterSheetParams characterSheetParams, BarrelDirection barrelDirection, RNGState rngState, Endurance endurance, CurrentWeapon currentWeapon, Weapon weapon, WeaponTrigger trigger, WeaponAmmo ammo, EquippedItem equippedItem) =>
                    {
                        // Check fire
                        if (!trigger.pressed)
                            return;

                        // A weapon without animation data can never fire, and its trigger stays
                        // pressed until the next trigger reset.
                        if (weapon.anim == null)
                            return;

                        // The trigger is consumed before the cooldown and ammo checks. A press
                        // during cooldown or with an empty magazine is dropped rather than queued
                        // for a later tick.
                        trigger.pressed = false;
                        gamestate.tables.weaponTrigger.AddReplace(currentWeapon.weapon, ref trigger);

                        // A zero animationTime means the weapon has not fired yet, so there is no
                        // cooldown. Otherwise firing is blocked while animationTime + fireTime >
                        // time - 1. For example, with animationTime 100 and fireTime 10, the
                        // earliest tick that can fire is 111.
                        if (weapon.anim.animationTime != 0 && (weapon.anim.animationTime + weapon.anim.fireTime > time - 1))
                            return;

                        if (ammo.ammo <= 0)
                            return;

                        // Consume Ammo
                        ammo.ammo = Math.Max(0, ammo.ammo - 1);
                        // Ammo is also keyed by weapon id. The Max(0, …) clamp holds the count at
                        // zero even though the check above already returned on zero or less.
                        gamestate.tables.weaponAmmo.AddReplace(currentWeapon.weapon, ref ammo);

                        var barrelDir = barrelDirection.z;

                        // Calculate range
                        var entry = new Ray(barrelDirection.z * weapon._TestRay, barrelDir);
                        var dist = weapon._TestRay;
                        // One ray cast covers all pellets at once. If it hits something, every
                        // pellet reuses that hit and no spread is applied.
                        var segmentHit = FindClosestHit(gamestate.tables, entry, dist, currentWeapon.avatar, weapon.shots, equippedItem.amount, out var hitResults);

                        var spreadAngle = weapon._SpreadAngle * characterSheetParams.reargunSpread;
                        var spreadReds = weapon._SpreadReduction * characterSheetParams.reargunSpread;
                        // Apply pellet spread
                        var hits = new List<WeaponHit>();
                        // The stream is seeded from the character's RNG state, so spread is the
                        // same for everyone replaying the same state.
                        var stream = new RNGRandomStream(rngState);
                        // equippedItem.amount is used as the pellet count. With zero the loop does
                        // nothing, yet ammo is still spent and a Shot row is still written.
                        for (var i = 0; i < equippedItem.amount; ++i)
                        {
                            var pelletSegment = segmentHit;
                            if (pelletSegment.entity == null)
                            {
                                // Spread is applied only when the shared ray missed. Entry is
                                // overwritten by each spread pellet, so later pellets and the
                                // final Shot row start from the last spread ray.
                                entry = ApplyRandomSpread(ref stream, barrelDirection.x, barrelDirection.y, entry, spreadAngle, spreadReds, out var finalDir);
                                pelletSegment = FindClosestHit(gamestate.tables, finalDir, dist, currentWeapon.avatar, weapon.shots, 1, out hitResults);
                            }

                            if (pelletSegment.entity != null)
                            {
                                // The hits list is created once per shot and shared by every
                                // pellet's hit effect, so each effect sees all pellet hits
                                // collected so far.
                                var hit = new WeaponHitHull();
                                hit.hullId = pelletSegment.entity.Tag as ulong?;
                                hit.hitLocation = pelletSegment.hitData.Location;
                                hit.hitNormal = pelletSegment.hitData.Normal;
                                hit.originForward = time;
                                hit.originBackward = time;
                                hit.slowmoForward = 1;
                                hit.slowmoBackward = 1;
                                hit.damage = weapon.damage;
                                hits.Add(hit);

                                var damage = weapon.damage;

                                var dmg = new Damage()
                                {
                                    attackerAvatar = currentWeapon.avatar,
                                    amount = (int)Math.Max(1, damage * characterSheetParams.modifierValues.weaponDamageMultiplier +
                                        characterSheetParams.modifierValues.weaponDamage),
                                    time = time,
                                    attackerObject = id.Id,
                                };

                                var hitDir = pelletSegment.hitData.Location - barrelDirection.z * weapon._TestRay;
                                // Targets that expose a look direction get the hit direction in
                                // their own rotated frame, negated to point from the target toward
                                // the shooter. Other targets get the raw world-space direction.
                                if (pelletSegment.entity.CollisionInformation.Tag is ILookDirection look)
                                {
                                    look.GetLookDirection(out var z, out var x, out var y);
                                    var local = CharacterUtil.DirectionInRotatedSpace(-hitDir, x, y, z);
                                    hit.hullDirection = local;
                                }
                                else
                                {
                                    hit.hullDirection = hitDir;
                                }

                                // ForwardBackwardLimb is tested before Limb because it carries
                                // extra playback direction data. A tag that matches none of these
                                // types leaves victimAvatar unset.
                                if (pelletSegment.entity.CollisionInformation.Tag is ForwardBackwardLimb limb)
                                {
                                    dmg.victimAvatar = limb.limb.characterAvatar;
                                    dmg.victimLimb = limb.limb.limbId;
                                    dmg.victimForwardPlayback = limb.isForward;
                                }
                                else if (pelletSegment.entity.CollisionInformation.Tag is Limb singleLimb)
                                {
                                    dmg.victimAvatar = singleLimb.characterAvatar;
                                    dmg.victimLimb = singleLimb.limbId;
                                }
                                else if (pelletSegment.entity.CollisionInformation.Tag is CharacterController character)
                                {
                                    dmg.victimAvatar = character.avatar;
                                }
                                // Damage rows are queued here and applied later by the Damage
                                // processor, which joins them on victimAvatar to health.
                                gamestate.tables.damage.Add(ref dmg);
                            }

                            var shotEffect = new WeaponShotEffect();
                            shotEffect.shooter = id.Id;
                            shotEffect.pellet = i;
                            shotEffect.shotTime = time;
                            var gunEnd = barrelDirection.z * weapon._TestRay + entry.Position;
                            shotEffect.shotStart = entry.Position;
                            shotEffect.shotEnd = gunEnd;
                            gamestate.tables.weaponShotEffect.Add(ref shotEffect);

                            var shotHitEffect = new WeaponHitEffect();
                            shotHitEffect.pellet = i;
                            shotHitEffect.shotTime = time;
                            shotHitEffect.hits = hits;

                            gamestate.tables.weaponHitEffect.Add(ref shotHitEffect);
                        }

                        var shot = new Shot();
                        shot.shooter = id.Id;
                        shot.time = time;
                        shot.entry = entry.Position;
                        // The recorded shot spans the full test-ray distance along the unspread
                        // barrel direction, whatever the pellets actually hit.
                        shot.exit = dist * barrelDir + entry.Position;
                        shot.normal = barrelDir;
                        // Every shot is added under key 0.
                        gamestate.tables.shot.Add(0, ref shot);
                    });
#else
                weaponShotQuery.Exec(gamestate, gamestate.tables, gamestate.tables, new ShootingSimulation { time = time }.SimulateShooting);
#endif
            };
        }

        [ProcessorMaker(ProcessorName.SpawnZones)]
        public static Action<GameState> MakeProcessorSpawnZones(QueryExecutor queryExecutor)
        {
            var query = new Query()
                .Join<GameStateTables>()
                .Components(ts => ts.spawnZone)
                .Prepare(queryExecutor);

            var avatarQuery = new Query()
                .Join<GameStateTables>()
                .Components(ts => ts.transformation, ts => ts.avatar)
                .Prepare(queryExecutor);

#if REPEATED_COPY
            return (gamestate) =>
            {
                query.Exec(
                    gamestate,
                    gamestate.tables,
                    (GameState gamestate, ref EmptyIdComponent id, int index, SpawnZone zone) =>
                    {
                        // Only zones currently marked as team spawns are checked, and a zone's id
                        // is used as the team id.
                        if (!zone.isSpawnForTeam)
                            return;

                        var teamId = id.Id;
                        var count = 0;
                        avatarQuery.Exec(
                            gamestate,
                            gamestate.tables,
                            (GameState gamestate, ref EmptyIdComponent id, int index, Transformation transform, Avatar avatar) =>
                            {
                                if (avatar.team != teamId)
                                    return;
                                count += 1;
                            });

                        // A zone stays a team spawn only while the team's avatar count equals
                        // isSpawnForTeamCount. Once the count changes, the flag is cleared and
                        // never set again here.
                        if (count != zone.isSpawnForTeamCount)
                        {
                            zone.isSpawnForTeam = false;
                            gamestate.tables.spawnZone.AddReplace(id.Id, ref zone);
                            return;
                        }
                    });
            };
#else
            return new SpawnZoneStatesUpdater { query = query, avatarQuery = avatarQuery }.UpdateSpawnZonesStates;
#endif
        }

        private static Func<GameState, SpawnZone, ulong, bool> MakeProcessorIsSpawnAvailable(QueryExecutor queryExecutor)
        {
            var avatarQuery = new Query()
                .Join<GameStateTables>()
                .Components(ts => ts.avatar, ts => ts.transformation)
                .Prepare(queryExecutor);

            return (gamestate, zone, teamId) =>
            {
                // A spawn point is unavailable for 150 ticks after its deathTime. With deathTime
                // 1000 it frees up at tick 1150.
                if (zone.deathTime + 150 > gamestate.Time)
                    return false;

#if REPEATED_COPY
                var result = true;

                avatarQuery.Exec(
                    gamestate,
                    gamestate.tables,
                    (GameState gamestate, ref EmptyIdComponent id, int index, Avatar avatar, Transformation transform) =>
                    {
                        if (avatar.team != teamId)
                            return;
                        var dir = transform.position - zone.position;
                        // Any avatar of the same team within 6 units blocks the point. Avatars of
                        // other teams are ignored.
                        if (Fix64.Sqrt(dir.LengthSquared()) < 6)
                            result = false;
                    });

                return result;
#else
                var check = new EnemyNearSpawnCheck { teamId = teamId, zone = zone, result = true };
                avatarQuery.Exec(gamestate, gamestate.tables, check.CheckAvatar);
                return check.result;
#endif
            };
        }

        [ProcessorMaker(ProcessorName.RespawnAvatars)]
        public static Action<GameState> MakeProcessorRespawnAvatars(QueryExecutor queryExecutor)
        {
            var query = new Query()
                .Join<GameStateTables>()
                .Components(ts => ts.respawnAvatar, ts => ts.client)
                .Prepare(queryExecutor);

            var avatarQuery = new Query()
                .Join<GameStateTables>()
                .Components(ts => ts.transformation, ts => ts.avatar)
                .Prepare(queryExecutor);

            var transformQuery = new Query()
                .Join<GameStateTables>()
                .Components(ts => ts.transformation)
                .Prepare(queryExecutor);

            var spawnZoneQuery = new Query()
                .Join<GameStateTables>()
                .Components(ts => ts.spawnZone)
                .Prepare(queryExecutor);

            var spawnPointQuery = new Query()
                .Join<GameStateTables>()
                .Components(ts => ts.spawnPoint)
                .Join<GameStateTables>(ts => ts.spawnPoint, c => c.spawnZone)
                .Components(ts => ts.spawnZone)
                .Prepare(queryExecutor);

            var IsSpawnAvailable = MakeProcessorIsSpawnAvailable(queryExecutor);

#if REPEATED_COPY
            return (gamestate) =>
            {
                var now = gamestate.Time;

                query.Exec(
                    gamestate,
                    gamestate.tables,
                    (GameState gamestate, ref EmptyIdComponent id, int index, RespawnAvatar respawn, Client client) =>
                    {
                        var avatar = respawn.avatar;

                        // The respawn request is deleted first, so each request runs at most once
                        // even if a later check returns early.
                        gamestate.tables.respawnAvatar.Delete(id.Id);

                        if (gamestate.tables.characterInput.Get(id.Id) is not CharacterInput ci)
                            return;

                        if (gamestate.tables.characterButtonState.Get(id.Id) is not CharacterButtonState buttonState)
                            return;

                        // Only a request whose avatar is the requesting entity itself is honoured.
                        // Any other request is discarded.
                        if (id.Id != respawn.avatar)
                            return;

                        if (gamestate.tables.logic.characters.Get(id.Id) is not CharacterSheetParams cparams)
                            return;

                        if (gamestate.tables.characterController.Get(id.Id) is not CharacterController controller)
                            return;

                        // Lock-on is reset to target the character itself, and the row is created
                        // if it is missing.
                        if (gamestate.tables.lockOn.Get(id.Id) is not LockOn lockon)
                        {
                            lockon = new LockOn()
                            {
                                target = id.Id,
                            };
                            gamestate.tables.lockOn.Add(id.Id, ref lockon);
                        }
                        else
                        {
                            lockon.target = id.Id;
                            gamestate.tables.lockOn.AddReplace(id.Id, ref lockon);
                        }

                        // A fresh character is built from the sheet and modifier totals. It
                        // replaces the old logic character near the end of this step.
                        var character = gamestate.tables.logic.characterFactory.CreateCharacter(cparams.characterSheet, cparams.modifierTotal);
                        character.Setup(gamestate, id.Id, controller.health, controller.avatar);
                        // The state is advanced with zero inputs, once, to initialise it before
                        // any real input arrives.
                        character.AdvanceCharacterState(gamestate, id.Id, 0, 0, 0, default(RealtimeState), 0);

                        // Each equipped arm and shoulder item is refreshed with the current time
                        // so that weapon timers restart on respawn.
                        if (gamestate.tables.logic.weapons.GetItem(id.Id, Slots.RightArm) is Item item)
                        {
                            gamestate.tables.logic.weapons.UpdateItem(id.Id, Slots.RightArm, item.item, gamestate.Time);
                        }

                        if (gamestate.tables.logic.weapons.GetItem(id.Id, Slots.LeftArm) is Item item2)
                        {
                            gamestate.tables.logic.weapons.UpdateItem(id.Id, Slots.LeftArm, item2.item, gamestate.Time);
                        }

                        if (gamestate.tables.logic.weapons.GetItem(id.Id, Slots.RightShoulder) is Item item3)
                        {
                            gamestate.tables.logic.weapons.UpdateItem(id.Id, Slots.RightShoulder, item3.item, gamestate.Time);
                        }

                        if (gamestate.tables.logic.weapons.GetItem(id.Id, Slots.LeftShoulder) is Item item4)
                        {
                            gamestate.tables.logic.weapons.UpdateItem(id.Id, Slots.LeftShoulder, item4.item, gamestate.Time);
                        }

                        var transform = gamestate.tables.transformation.Get(id.Id);
                        transform.rotation = Quaternion.Identity;
                        var look = gamestate.tables.look.Get(id.Id);

                        SpawnZone spawnZone = null;
                        var teamId = gamestate.tables.avatar.Get(id.Id)?.team;
                        var closestDistance = Fix64.MaxValue;
                        // Zone 0 decides the mode. State 0 means spawn at zone 0's position. Any
                        // other state means pick the nearest eligible zone to the current
                        // position.
                        if (gamestate.tables.spawnZone.Get(0) is SpawnZone zone)
                        {
                            if (zone.state == 0)
                            {
                                spawnZone = zone;
                                transform.position = zone.position;
                            }
                            else
                            {
                                spawnZoneQuery.Exec(
                                    gamestate,
                                    gamestate.tables,
                                    (GameState gamestate, ref EmptyIdComponent id, int index, SpawnZone zone) =>
                                    {
                                        // With a known team, a zone is skipped unless it is an
                                        // active team spawn with count 0 or its id is the team's
                                        // own id. Avatars without a team consider every zone.
                                        if (teamId != null)
                                        {
                                            if ((!zone.isSpawnForTeam || zone.isSpawnForTeamCount != 0) && teamId != id.Id)
                                                return;
                                        }
                                        var dir = transform.position - zone.position;
                                        var len = Fix64.Sqrt(dir.LengthSquared());
                                        if (len < closestDistance)
                                        {
                                            closestDistance = len;
                                            spawnZone = zone;
                                        }
                                    });
                            }
                        }

                        var spawnZoneLength = spawnZone?.spawnPoints.Length ?? 0;

                        // With no zone found the character is not moved and the rest of the
                        // respawn is skipped, including the respawn event.
                        if (spawnZone == null)
                        {
                            return;
                        }
                        else
                        {
                            var cmp = new Dictionary<ulong, int>();
                            foreach (var p in spawnZone.spawnPoints)
                            {
                                spawnPointQuery.Exec(gamestate,
                                    gamestate.tables,
                                    (GameState gamestate, ref EmptyIdComponent id, int index, SpawnPoint spawnPoint, SpawnZone spawnZone) =>
                                    {
                                        cmp[id.Id] = spawnZone.deathTime + 150;
                                    });

                                spawnZoneLength = 2;
                            }

                            // Fallback placement is 4 units out on X and Z and 5 up from the zone
                            // position, and it marks the zone as just used via deathTime.
                            var xyDist = 4;
                            var height = 5;
                            if (spawnZoneLength == 0)
                            {
                                transform.position = spawnZone.position + new Vector3(xyDist, height, xyDist);
                                spawnZone.deathTime = now;
                            }
                            else
                            {
                                var spawns = new List<SpawnZone>((SpawnZone[])spawnZone.spawnPoints.Clone());
                                // Spawn points are filtered by cooldown and same-team proximity.
                                // The team id defaults to 0 when the avatar has no team.
                                spawns.RemoveAll(z => !IsSpawnAvailable(gamestate, z, teamId ?? 0));
                                if (spawns.Count == 0)
                                {
                                    transform.position = spawnZone.position + new Vector3(xyDist, height, xyDist);
                                    spawnZone.deathTime = now;
                                }
                                else
                                {
                                    var forwardBackwardDistance = Fix64.Zero;
                                    if (gamestate.tables.characterSheetParams.Get(id.Id) is CharacterSheetParams csp)
                                    {
                                        forwardBackwardDistance = csp.lifespan;
                                    }

                                    var iterCnt = 0;
                                    do
                                    {
                                        // The start angle rotates through four quarter-turns with
                                        // the game time, so successive ticks try different
                                        // directions.
                                        var rotIdx = gamestate.Time % 4;

                                        Fix64 startAngle = 0;

                                        switch (rotIdx)
                                        {
                                            case 0: startAngle = 0; break;
                                            case 1: startAngle = FixMath.PI / 2f * 3f; break;
                                            case 2: startAngle = FixMath.PI; break;
                                            case 3: startAngle = FixMath.PI / 2f; break;
                                        }
                                        CalculateRotations(startAngle, FixMath.PI / 4f, out Matrix3x3 rot, out Matrix3x3 rot2);

                                        xyDist = 4;
                                        // The step is (4, -5, 0) rotated and divided by 32 per
                                        // tick. Multiplied by the diving time in ticks, it gives
                                        // the offsets tried on either side of the spawn point.
                                        var divisor = 32;
                                        var vel = Vector3.UnitX * xyDist - Vector3.UnitY * height;
                                        var velStep = rot * vel / divisor;
                                        var velStep2 = rot2 * vel / divisor;

                                        // The first 100 tries use the full diving time, tries 100
                                        // to 199 use half of it, and after that the point itself
                                        // is used with no offset, so the loop always ends.
                                        if (iterCnt < 100)
                                        {
                                            // Spawn points are used round-robin through
                                            // usedSpawnPoints modulo the count of the filtered
                                            // availability list, which is indexed here.
                                            var timeOffset = spawns[spawnZone.usedSpawnPoints % spawns.Count].initialDivingTime.ToTicks();

                                            var offsetStep = velStep * timeOffset;
                                            var offsetStep2 = velStep2 * timeOffset;

                                            var origin = FindValidTeleportPosition(
                                                offsetStep,
                                                offsetStep2,
                                                spawns[spawnZone.usedSpawnPoints % spawns.Count].position,
                                                forwardBackwardDistance,
                                                height,
                                                obstructionHulls,
                                                id.Id,
                                                -timeOffset,
                                                ref transform.position);

                                            if (origin)
                                            {
                                                // The look is aimed back along the offset toward the
                                                // spawn point. Pitch and yaw come from atan2 on the
                                                // reversed offset.
                                                var frontLook = -(transform.position - (spawns[spawnZone.usedSpawnPoints % spawns.Count].position + offsetStep));
                                                look.lookPitch = -Fix64.ATan2(frontLook.Y, VMath.Sqrt(frontLook.X * frontLook.X + frontLook.Z * frontLook.Z));
                                                look.lookYaw = Fix64.ATan2(frontLook.X, frontLook.Z);

                                                spawnZone = spawns[spawnZone.usedSpawnPoints % spawns.Count];
                                                spawnZone.usedSpawnPoints += 1;
                                                // spawnZone is switched to the chosen spawn point,
                                                // which then gets the incremented counter and, after
                                                // the loop, the new deathTime.
                                                gamestate.tables.spawnZone.AddReplace(spawnZone.id, ref spawnZone);

                                                break;
                                            }

                                            if (FindValidTeleportPosition(
                                                offsetStep,
                                                offsetStep2,
                                                spawns[spawnZone.usedSpawnPoints % spawns.Count].position,
                                                forwardBackwardDistance,
                                                height,
                                                obstructionHulls,
                                                id.Id,
                                                timeOffset,
                                                ref transform.position))
                                            {
                                                var frontLook = -(transform.position - (spawns[spawnZone.usedSpawnPoints % spawns.Count].position + offsetStep2));
                                                look.lookPitch = -Fix64.ATan2(frontLook.Y, VMath.Sqrt(frontLook.X * frontLook.X + frontLook.Z * frontLook.Z));
                                                look.lookYaw = Fix64.ATan2(frontLook.X, frontLook.Z);
                                                spawnZone = spawns[spawnZone.usedSpawnPoints % spawns.Count];
                                                spawnZone.usedSpawnPoints += 1;
                                                gamestate.tables.spawnZone.AddReplace(spawnZone.id, ref spawnZone);

                                                break;
                                            }
                                        }
                                        else if (iterCnt < 200)
                                        {
                                            var timeOffset = spawns[spawnZone.usedSpawnPoints % spawns.Count].initialDivingTime.ToTicks() / 2;

                                            var offsetStep = velStep * timeOffset;
                                            var offsetStep2 = velStep2 * timeOffset;

                                            var origin = FindValidTeleportPosition(
                                                offsetStep,
                                                offsetStep2,
                                                spawns[spawnZone.usedSpawnPoints % spawns.Count].position,
                                                forwardBackwardDistance,
                                                height,
                                                obstructionHulls,
                                                id.Id,
                                                -timeOffset,
                                                ref transform.position);

                                            if (origin)
                                            {
                                                var frontLook = -(transform.position - (spawns[spawnZone.usedSpawnPoints % spawns.Count].position + offsetStep));
                                                look.lookPitch = -Fix64.ATan2(frontLook.Y, VMath.Sqrt(frontLook.X * frontLook.X + frontLook.Z * frontLook.Z));
                                                look.lookYaw = Fix64.ATan2(frontLook.X, frontLook.Z);

                                                spawnZone = spawns[spawnZone.usedSpawnPoints % spawns.Count];
                                                spawnZone.usedSpawnPoints += 1;
                                                gamestate.tables.spawnZone.AddReplace(spawnZone.id, ref spawnZone);

                                                break;
                                            }

                                            if (FindValidTeleportPosition(
                                                offsetStep,
                                                offsetStep2,
                                                spawns[spawnZone.usedSpawnPoints % spawns.Count].position,
                                                forwardBackwardDistance,
                                                height,
                                                obstructionHulls,
                                                id.Id,
                                                timeOffset,
                                                ref transform.position))
                                            {
                                                var frontLook = -(transform.position - (spawns[spawnZone.usedSpawnPoints % spawns.Count].position + offsetStep2));
                                                look.lookPitch = -Fix64.ATan2(frontLook.Y, VMath.Sqrt(frontLook.X * frontLook.X + frontLook.Z * frontLook.Z));
                                                look.lookYaw = Fix64.ATan2(frontLook.X, frontLook.Z);
                                                spawnZone = spawns[spawnZone.usedSpawnPoints % spawns.Count];
                                                spawnZone.usedSpawnPoints += 1;
                                                gamestate.tables.spawnZone.AddReplace(spawnZone.id, ref spawnZone);

                                                break;
                                            }
                                        }
                                        else
                                        {
                                            var timeOffset = 0;

                                            var offsetStep = velStep * timeOffset;
                                            var offsetStep2 = velStep2 * timeOffset;

                                            transform.position = spawns[spawnZone.usedSpawnPoints % spawns.Count].position;
                                            var frontLook = -(transform.position - (spawns[spawnZone.usedSpawnPoints % spawns.Count].position + offsetStep));
                                            look.lookPitch = -Fix64.ATan2(frontLook.Y, VMath.Sqrt(frontLook.X * frontLook.X + frontLook.Z * frontLook.Z));
                                            look.lookYaw = Fix64.ATan2(frontLook.X, frontLook.Z);

                                            spawnZone = spawns[spawnZone.usedSpawnPoints % spawns.Count];
                                            spawnZone.usedSpawnPoints += 1;
                                            gamestate.tables.spawnZone.AddReplace(spawnZone.id, ref spawnZone);

                                            break;
                                        }

                                        iterCnt += 1;
                                    } while (true);
                                    spawnZone.deathTime = now;
                                }
                            }
                        }

                        // The zone, or the chosen point, is written back under its own id. For the
                        // zone 0 state path this persists the zone unchanged.
                        gamestate.tables.spawnZone.AddReplace(spawnZone.id, ref spawnZone);

                        buttonState.avatar = avatar;

                        gamestate.tables.characterButtonState.AddReplace(id.Id, buttonState);

                        // The replicated offset is added after placement and before the physics
                        // bodies are moved, so all three bodies start at the offset position.
                        transform.position += buttonState.replicatedPositionOffset;

                        if (gamestate.tables.characterController.Get(id.Id) is not CharacterController cc)
                            return;

                        cc.avatar = avatar;
                        gamestate.tables.characterController.AddReplace(id.Id, cc);

                        // All three physics bodies are snapped to the spawn position and their
                        // motion is zeroed, so no leftover velocity carries over.
                        controller.controller.Body.Position = transform.position;
                        controller.controller.Body.LinearVelocity = Vector3.Zero;
                        controller.controller.Body.AngularVelocity = Vector3.Zero;
                        controller.controller.BodyGround.Position = transform.position;
                        controller.controller.BodyGround.LinearVelocity = Vector3.Zero;
                        controller.controller.BodyGround.AngularVelocity = Vector3.Zero;
                        controller.controller.BodyJump.Position = transform.position;
                        controller.controller.BodyJump.LinearVelocity = Vector3.Zero;
                        controller.controller.BodyJump.AngularVelocity = Vector3.Zero;
                        controller.avatar = avatar;

                        look.isFreeLook = false;
                        look.lastLockOnTargetPosition = Vector3.Zero;
                        // The look direction is rebuilt from pitch and yaw, with Y = -sin(pitch),
                        // so pitch here is the negated elevation from the horizontal plane.
                        look.lookDir = new Vector3() { X = Fix64.Cos(look.lookPitch) * Fix64.Sin(look.lookYaw), Y = -Fix64.Sin(look.lookPitch), Z = Fix64.Cos(look.lookPitch) * Fix64.Cos(look.lookYaw) };

                        CharacterUtil.CalculateLookTransform(look, out transform.rotation);

                        gamestate.tables.look.AddReplace(id.Id, ref look);
                        gamestate.tables.transformation.AddReplace(id.Id, ref transform);
                        gamestate.tables.logic.characters.AddReplace(id.Id, character);

                        var respawnEvent = new RespawnEvent();
                        respawnEvent.entityId = avatar;
                        gamestate.tables.respawnEvent.Add(ref respawnEvent);
                    });
            };
#else
            return new RespawnProcessor { query = query, avatarQuery = avatarQuery, transformQuery = transformQuery, spawnZoneQuery = spawnZoneQuery, spawnPointQuery = spawnPointQuery, IsSpawnAvailable = IsSpawnAvailable }.UpdateSpawnAvailability;
#endif
        }

        [ProcessorMaker(ProcessorName.AutoRespawnAvatars)]
        public static Action<GameState> MakeProcessorAutoRespawnAvatars(QueryExecutor queryExecutor)
        {
            var query = new Query()
                .Join<GameStateTables>()
                .Components(ts => ts.allowRespawn, (AllowRespawn c, int t) => c.autoRespawnTime <= t)
                .Prepare(queryExecutor);

            var idTables = new IdTables();

#if REPEATED_COPY
            return (gamestate) =>
            {
                query.Exec(
                    gamestate,
                    gamestate.tables,
                    gamestate.Time,
                    (GameState gamestate, ref EmptyIdComponent id, int index, AllowRespawn respawn) =>
                    {
                        // A respawn command is queued stamped with autoRespawnTime, not with now.
                        // It runs through the same path as a player's respawn button.
                        gamestate.commands.Add(new Commands.Command
                        {
                            client = id.Id,
                            buttons = Common.Game.Input.Buttons.Respawn,
                            generateAutoRespawnOnly = true,
                            hasGenerateAutoRespawnOnly = true,
                            time = respawn.autoRespawnTime,
                        });
                    });
            };
#else
            return (gamestate) => query.Exec(gamestate, gamestate.tables, gamestate.Time, ProcessAllowRespawn);
#endif
        }

        public static Action<GameState, Commands.Command> MakeProcessorRespawnCommands(QueryExecutor queryExecutor)
        {
            var query = new Query()
                .Join<IdTables>()
                .Components(ts => ts.ids)
                .Join<GameStateTables>()
                .Components(ts => ts.allowRespawn, (AllowRespawn c, int t) => c.afterTime <= t)
                .Prepare(queryExecutor);

            var tmpIdList = new IdTables();

            return (gamestate, command) =>
            {
                var now = gamestate.Time;
                // The command must be for exactly the current tick and must carry the Respawn
                // button. Commands stamped for other ticks are ignored here.
                if (command.time == now && (command.buttons & Input.Buttons.Respawn) != 0)
                {
                    tmpIdList.ids.Clear();
                    tmpIdList.ids.Add(command.client);

                    // The single-id list restricts the join to the commanding client, and the
                    // filter requires that client's afterTime to have passed.
#if REPEATED_COPY
                    query.Exec(
                        gamestate,
                        tmpIdList,
                        gamestate.tables,
                        now,
                        (GameState gamestate, ref EmptyIdComponent id, int index, EmptyIdComponent idComponent, AllowRespawn respawn) =>
                        {
                            // Removing allowRespawn means a second respawn command fails until the
                            // permission is granted again.
                            gamestate.tables.allowRespawn.Delete(id.Id);

                            var respawnAvatar = new RespawnAvatar();
                            respawnAvatar.avatar = id.Id;
                            gamestate.tables.respawnAvatar.Add(ref respawnAvatar);
                        });
#else
                    query.Exec(gamestate, tmpIdList, gamestate.tables, now, ProcessRespawnAllowed);
#endif
                }
            };
        }

        [ProcessorMaker(ProcessorName.Damage)]
        public static Action<GameState> MakeProcessorDamage(QueryExecutor queryExecutor)
        {
            var query = new Query()
                .Join<GameStateTables>()
                .Components(ts => ts.damage)
                .Join<GameStateTables>(ts => ts.damage, c => c.victimAvatar)
                .Components(ts => ts.health)
                .Prepare(queryExecutor);

            return (gamestate) =>
            {
#if REPEATED_COPY
                query.Exec(
                    gamestate,
                    gamestate.tables,
                    gamestate.tables,
                    (GameState gamestate, ref EmptyIdComponent id, int index, Damage damage, Health health) =>
                    {
                        // Health is not clamped, so it can go negative. Damage rows whose victim
                        // has no health row are not joined and are dropped by the Clear below.
                        health.health -= damage.amount;
                        gamestate.tables.health.AddReplace(damage.victimAvatar, ref health);
                    });
#else
                query.Exec(gamestate, gamestate.tables, gamestate.tables, ProcessDamage);
#endif

                gamestate.tables.damage.Clear();
            };
        }

        [ProcessorMaker(ProcessorName.DamageMarker)]
        public static Action<GameState> MakeProcessorDamageMarker(QueryExecutor queryExecutor)
        {
            return (gamestate) =>
            {
                var now = gamestate.Time;
                var all = 3f.ToTicks();
                // Damage markers are kept for 3 seconds of ticks. The strict < keeps a marker on
                // the exact boundary tick.
                gamestate.tables.damageMarker.RemoveAll(c => c.createdTime < now - all);
            };
        }

        [ProcessorMaker(ProcessorName.HitIndicator)]
        public static Action<GameState> MakeProcessorHitIndicator(QueryExecutor queryExecutor)
        {
            return (gamestate) =>
            {
                var now = gamestate.Time;
                var all = 2f.ToTicks();
                // Hit indicators are kept for 2 seconds of ticks, with the same boundary rule as
                // damage markers.
                gamestate.tables.hitIndicator.RemoveAll(c => c.createdTime < now - all);
            };
        }

        [ProcessorMaker(ProcessorName.InitShock)]
        public static Action<GameState> MakeProcessorInitShock(QueryExecutor queryExecutor)
        {
            var queryShock = new Query()
                .Join<GameStateTables>()
                .Components(ts => ts.damageShock)
                .Join<GameStateTables>(ts => ts.damageShock, c => c.avatar)
                .Components(ts => ts.characterSheetParams)
                .Prepare(queryExecutor);

#if REPEATED_COPY
            return (gamestate) =>
            {
                queryShock.Exec(
                    gamestate,
                    gamestate.tables,
                    gamestate.tables,
                    (GameState gamestate, ref EmptyIdComponent id, int index, DamageShock damageShock, CharacterSheetParams sheet) =>
                    {
                        // The sheet is passed by ref into a query callback copy, so any changes
                        // CheckChainLightning makes to it are not written back to the table here.
                        CheckChainLightning(damageShock.attacker, damageShock.weapon, gamestate.Time, gamestate.lagCompensation.logicFrame, damageShock.hitEntity, damageShock.hitId, gamestate.lagCompensation.checkHullEntities.ToArray(), ref sheet);
                    });
            };
#else
            return (gamestate) => queryShock.Exec(gamestate, gamestate.tables, gamestate.tables, ProcessDamageShock);
#endif
        }

        [ProcessorMaker(ProcessorName.UpdateShock)]
        public static Action<GameState> MakeProcessorUpdateShock(QueryExecutor queryExecutor)
        {
            var queryResetShock = new Query()
                .Join<GameStateTables>()
                .Components(ts => ts.characterController)
                .Prepare(queryExecutor);

            var queryCalcShock = new Query()
                .Join<GameStateTables>()
                .Components(ts => ts.damageShock)
                .Join<GameStateTables>(ts => ts.damageShock, c => c.avatar)
                .Components(ts => ts.characterController, ts => ts.characterSheetParams)
                .Prepare(queryExecutor);

            return (gamestate) =>
            {
#if REPEATED_COPY
                queryResetShock.Exec(
                    gamestate,
                    gamestate.tables,
                    (GameState gamestate, ref EmptyIdComponent id, int index, CharacterController character) =>
                    {
                        // Shock strength is zeroed on every controller first. The pass below then
                        // takes the maximum over all active shocks per victim.
                        character.controller.shockStrength = 0;
                    });
#else
                queryResetShock.Exec(gamestate, gamestate.tables, ProcessDamageShockCharacter0);
#endif

                // Deletions are deferred so that rows are not removed from damageShock while the
                // query is iterating over it.
                var deleter = gamestate.tables.GetDeferredDeleter(gamestate.tables.damageShock);
#if REPEATED_COPY
                queryCalcShock.Exec(
                    gamestate,
                    gamestate.tables,
                    gamestate.tables,
                    (GameState gamestate, ref EmptyIdComponent damageId, int index, DamageShock damageShock, CharacterController controller, CharacterSheetParams sheet) =>
                    {
                        var multiplier = sheet.modifierValues.shockStrengthResistance;
                        var shockTime = damageShock.shockTime * multiplier;

                        // The first 3 seconds of ticks after the damage count as zero elapsed
                        // time, so the shake starts only after that delay.
                        var timeElapsed = Math.Max(0, gamestate.Time - damageShock.damageTime - ToTicksExtension.ToTicks(3));
                        // The oscillation fades linearly: the factor is 1 - elapsed/shockTime,
                        // clamped to 0..1, since the /60*60 cancels. At half of shockTime the
                        // amplitude is 0.5.
                        var sine = Fix64.Sin(timeElapsed * Fix64.Pi * 5) * (1 - Fix64.Clamp(timeElapsed / shockTime / 60 * 60, 0, 1));
                        controller.controller.shockStrength = Fix64.Max(sine, controller.controller.shockStrength);

                        if (timeElapsed >= shockTime)
                        {
                            deleter.Delete(damageId.Id);
                        }
                        else
                        {
                            gamestate.tables.damageShock.AddReplace(damageId.Id, ref damageShock);
                        }
                    });
#else
                queryCalcShock.Exec(gamestate, gamestate.tables, gamestate.tables, new DamageShockProcessor { deleter = deleter }.DamageShocking);
#endif
            };
        }

        /// <summary>
        /// Game time is stored in the gameTime table under key 1. Reading takes a copy and writing
        /// replaces the whole row, so the setter never mutates a shared instance.
        /// </summary>
        public int Time { get => tables.gameTime.GetCopy(1).time; set { var time = tables.gameTime.GetCopy(1); time.time = value; tables.gameTime.AddReplace(1, ref time); } }

        public void RunProcessors(Action<GameState>[] processors, Action<string> begin, Action end)
        {
            for (var i = 0; i < processors.Length; ++i)
            {
                var p = processors[i];
                // Null slots in the processors array are skipped, so a processor can be disabled
                // by leaving its entry empty without shifting the others.
                if (p == null)
                    continue;
                begin(p.Method.Name);
                p(this);
                end();
                // Each processor's table writes are committed before the next one runs, so a later
                // processor sees what an earlier one wrote in the same tick. Reordering the
                // processors array changes which writes are visible to which step.
                tables.Commit();
                pendingAchievements.Commit();
            }
        }
    }
}
