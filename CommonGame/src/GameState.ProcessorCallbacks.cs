/*
 * Per-row callbacks for the game simulation, gathered on one nested instance. Each takes the
 * GameState plus refs to the components of one matched row, and either edits those components in
 * place or adds rows to other tables such as damage, attack, drop or shot. They share gs.Time,
 * gs.tables and per-character RNG state. Gun kick, view kick and spread all detect firing the same
 * way: they scan weaponShotEffect for a row by this character stamped with the current tick.
 * Endurance and sniper sway hand CharacterState.breath back and forth. The reset methods must run
 * before the add or multiply methods on the same parameters.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BEPUutilities;
using ES;

namespace Common.Game {
    public partial class GameState {
        private sealed partial class ad {
            /// <summary>
            /// Shared instance whose UpdateAttackTime method is bound into mb on first use, so
            /// RecordAttack can pass a callback without a new delegate on every call.
            /// </summary>
            public static readonly GameState.ad ly = new GameState.ad();
            /// <summary>
            /// Cached delegate to ly.UpdateAttackTime; it stays null until the first RecordAttack
            /// call assigns it through the ?? expression.
            /// </summary>
            public static Table<Attack>.FindFirstAndAssignCallback<ulong, ulong, int> mb;
            public ad() {
            }
            /// <summary>
            /// Keeps at most one attack row per attacker/victim pair, as long as attack rows are
            /// added only here. The row's time is pushed to gs.Time + 5.ToTicks() on every hit.
            /// Nothing is recorded when the victim avatar row is no longer present.
            /// FindFirstAndAssign stops at the first row the callback accepts. A new row, with a
            /// fresh attackEntity id, is added only when no existing row matched.
            /// </summary>
            internal void RecordAttack(GameState gs, ulong damageID, ref Damage damage) {
                Avatar avatar = default(Avatar);
                if (gs.tables.avatar.TryGetCopy(damage.victimAvatar, ref avatar)) {
                    int time = gs.Time + 5.ToTicks();
                    ulong attacker = damage.attackerAvatar;
                    ulong victim = damage.victimAvatar;
                    if (!gs.tables.attack.FindFirstAndAssign<ulong, ulong, int>(mb ?? (mb = ly.UpdateAttackTime), attacker, victim, time)) {
                        gs.tables.attack.Add(gs.tables.attackEntity.Next(), new Attack() { attacker = damage.attackerAvatar, victim = damage.victimAvatar, time = time });
                    }
                }
            }
            /// <summary>
            /// Match test and update in one step for FindFirstAndAssign. It returns true only when
            /// both attacker and victim match, and only then overwrites the time, so rows for other
            /// pairs stay untouched.
            /// </summary>
            internal bool UpdateAttackTime(ref Attack attack, ulong a, ulong v, int t) {
                if (attack.attacker == a && attack.victim == v) {
                    attack.time = t;
                    return true;
                }
                return false;
            }
            /// <summary>
            /// Runs over awarded-client rows and sets the end time only on the rows whose client
            /// equals the given one; every other row is left as is.
            /// </summary>
            internal void SetAwardedClientEndTime(ulong awardedClientID, ref AwardedClient c, ulong client, int t) {
                if (c.client == client) {
                    c.endTime = t;
                }
            }
            internal void IncrementAssists(ref ClientScore s, int v) { s.assists++; }
            /// <summary>
            /// Fold step over KilledEnemy rows. The accumulated mask is passed in and returned, and
            /// the row's bits are ORed in only for the matching killer. For example, 0b001 with a
            /// row mask of 0b100 gives 0b101.
            /// </summary>
            internal int CollectKilledEnemyMask(int mask, ref KilledEnemy c, ulong killer) {
                if (c.killerClient == killer) {
                    mask |= c.enemyMask;
                }
                return mask;
            }
            /// <summary>
            /// Sets the additive identity before AddModifierValue sums the modifiers into the same
            /// parameter. Without this reset, each pass would add onto the previous pass's total.
            /// </summary>
            internal void ResetAdditiveParameter(GameState gs2, ulong paramID, ref MegaCardParameter param) {
                param.value = 0f;
            }
            /// <summary>
            /// Accumulates one modifier into the parameter. With the parameter reset to 0 and
            /// modifiers of 2 and 3, the result is 5. The operator and empty components are only
            /// part of the join and are not read.
            /// </summary>
            internal void AddModifierValue(GameState gs2, ulong modID, ref ModifierValue mod, ulong megaID, ref ES.EmptyIdComponent empty, ulong paramID, ref MegaCardParameter param, ulong paramID2, ref CharSheetParamOperator oper) {
                param.value += mod.value;
            }
            /// <summary>
            /// Multiplicative identity. With modifiers 2 and 3 multiplied after this reset, the
            /// result is 6. Starting from 0 would keep the result at 0.
            /// </summary>
            internal void ResetMultiplicativeParameter(GameState gs2, ulong paramID, ref MegaCardParameter param) {
                param.value = 1f;
            }
            internal void MultiplyModifierValue(GameState gs2, ulong modID, ref ModifierValue mod, ulong megaID, ref ES.EmptyIdComponent empty, ulong paramID, ref MegaCardParameter param, ulong paramID2, ref CharSheetParamOperator oper) {
                param.value *= mod.value;
            }
            /// <summary>
            /// Self-kills produce no drop. The killer's team defaults to 0 when the killer client
            /// row is missing. The drop and its Transformation share one gameEntity id, so they
            /// form one entity at the death position.
            /// </summary>
            internal void SpawnDropOnDeath(GameState gs, ulong deathID, ref Death death, ulong avatarID, ref Transformation transform) {
                if (death.killerAvatar == death.victim) {
                    return;
                }
                ulong gameEntityID = gs.tables.gameEntity.Next();
                ulong team = 0UL;
                Client client = default(Client);
                if (gs.tables.client.TryGetCopy(death.killerClient, ref client)) {
                    team = client.team;
                }
                // The drop type depends on whether the victim id still has an avatar row: Ammo if
                // it does, Health otherwise.
                bool avatar = gs.tables.avatar.Exists(death.victim);
                if (avatar) {
                    gs.tables.drop.Add(gameEntityID, new Drop() { type = DropType.Ammo, dissapearTime = gs.Time + 10f.ToTicks(), owner = death.killerAvatar, team = team });
                } else {
                    gs.tables.drop.Add(gameEntityID, new Drop() { type = DropType.Health, dissapearTime = gs.Time + 10f.ToTicks(), owner = death.killerAvatar, team = team });
                }
                gs.tables.transformation.Add(gameEntityID, new Transformation() { position = transform.position, rotation = BEPUutilities.Quaternion.Identity, rotationAngle = 0f });
            }
            /// <summary>
            /// The show phase ends at now plus weaponShowDuration converted to ticks; the state is
            /// not changed here.
            /// </summary>
            internal void StartShowingWeapon(GameState gs, ulong weaponID, ref ChangingWeapon changingWeapon, ref EquippedItem equippedItem, ulong avatarID, ref CharacterSheetParams charSheetParams) {
                int endTime = charSheetParams.weaponShowDuration.ToTicks();
                changingWeapon.endTime = gs.Time + endTime;
            }
            internal void DeactivateWeaponChange(GameState gs, ulong weaponID, ref ChangingWeapon changingWeapon) {
                changingWeapon.state = ChangingWeapon.State.Inactive;
            }
            /// <summary>
            /// Starts the hide phase: endTime becomes now plus weaponHideDuration in ticks, and the
            /// state becomes Hide.
            /// </summary>
            internal void StartHidingWeapon(GameState gs, ulong actionID, ref StartChangingWeapon startChangingWeapon, ref InputAction inputAction, ulong avatarID, ref CharacterSheetParams charSheetParams, ref CurrentWeapon currentWeapon, ulong weaponID, ref ChangingWeapon changingWeapon) {
                int hideDurtion = charSheetParams.weaponHideDuration.ToTicks();
                changingWeapon.endTime = gs.Time + hideDurtion;
                changingWeapon.state = ChangingWeapon.State.Hide;
            }
            /// <summary>
            /// Spring-damper model for weapon recoil on a 2D offset. Shots add random velocity, a
            /// pull toward the origin plus damping brings it back, the position is clamped per
            /// axis, and the result is turned into a rotation.
            /// </summary>
            internal void UpdateGunKick(GameState gs, ulong charId, ref GunKickState gunKickState, ref CharacterSheetParams charSheetParams, ref RNGState rngState) {
                int reducedKickBullets = (int)charSheetParams.gunKickReducedKickBullets;
                float reducedKickPercent = charSheetParams.gunKickReducedKickPercent;
                Vector2 kickMin = new Vector2(charSheetParams.gunKickVMinX, charSheetParams.gunKickVMinY);
                Vector2 kickMax = new Vector2(charSheetParams.gunKickVMaxX, charSheetParams.gunKickVMaxY);
                float centerAccMagnitude = charSheetParams.gunKickCenterAccMagnitude;
                Vector2 limit = new Vector2(charSheetParams.gunKickLimitX, charSheetParams.gunKickLimitY);
                float speedMax = charSheetParams.gunKickSpeedMax;
                float speedDecay = charSheetParams.gunKickSpeedDecay;
                float staticDecay = charSheetParams.gunKickStaticDecay;

                // The state counts as resting only when both velocity and position are inside
                // their dead zones. It is then snapped to exactly zero so that small drift does
                // not linger.
                bool isResting = gunKickState.gunKickV.LengthSquared() < charSheetParams.gunKickDeadZone * charSheetParams.gunKickDeadZone
                    && gunKickState.gunKickPos.LengthSquared() < charSheetParams.gunKickVelocityDeadZone * charSheetParams.gunKickVelocityDeadZone;
                if (isResting) {
                    gunKickState.gunKickV = Vector2.Zero;
                    gunKickState.gunKickPos = Vector2.Zero;
                }

                bool isFiring = false;
                // Firing means a weaponShotEffect row by this character stamped with exactly the
                // current tick, so each shot is seen on one tick only.
                for (int i = 0; i < gs.tables.weaponShotEffect.count; ++i) {
                    if (gs.tables.weaponShotEffect.data[i].shooter == charId && gs.tables.weaponShotEffect.data[i].shotTime == gs.Time) {
                        isFiring = true;
                        break;
                    }
                }

                if (isFiring) {
                    Vector2 kick = default(Vector2);
                    // Maps each random draw linearly between the per-axis min and max. For
                    // example, a draw of 0.5 with min 1 and max 3 gives 2.
                    kick.X = gs.NextRandomFloat(ref rngState) * (kickMax.X - kickMin.X) + kickMin.X;
                    kick.Y = gs.NextRandomFloat(ref rngState) * (kickMax.Y - kickMin.Y) + kickMin.Y;
                    // The first shot from rest resets the bullet count and sets the velocity
                    // outright, scaled by reducedKickPercent, instead of adding to it.
                    if (isResting) {
                        gunKickState.bullets = 0;
                        gunKickState.gunKickV = kick * reducedKickPercent;
                    } else {
                        if (gunKickState.gunKickPos.X * kick.X < 0f) {
                            kick.X *= 1f;
                        }
                        if (gunKickState.gunKickPos.Y * kick.Y < 0f) {
                            kick.Y *= 1f;
                        }
                        // The first reducedKickBullets shots of a burst are scaled down. bullets
                        // counts shots since the last rest, because it is reset on a shot from
                        // rest.
                        if (gunKickState.bullets < reducedKickBullets) {
                            kick *= reducedKickPercent;
                        }
                        gunKickState.gunKickV += kick;
                        // Caps the speed while keeping its direction. Squared lengths avoid a
                        // square root in the comparison.
                        if (gunKickState.gunKickV.LengthSquared() > speedMax * speedMax) {
                            gunKickState.gunKickV = Vector2.Normalize(gunKickState.gunKickV) * speedMax;
                        }
                    }
                    gunKickState.bullets++;
                }

                // Unit vector toward the origin. The 0.0001 squared-length guard avoids
                // normalizing a zero vector.
                Vector2 centerAcc = gunKickState.gunKickPos.LengthSquared() > 0.0001f ? -Vector2.Normalize(gunKickState.gunKickPos) : Vector2.Zero;
                // On an axis where the velocity already points back toward the centre (position
                // and velocity have opposite signs), the pull is reduced by staticDecay.
                centerAcc.X *= gunKickState.gunKickPos.X * gunKickState.gunKickV.X < 0f ? centerAccMagnitude - staticDecay : centerAccMagnitude;
                centerAcc.Y *= gunKickState.gunKickPos.Y * gunKickState.gunKickV.Y < 0f ? centerAccMagnitude - staticDecay : centerAccMagnitude;
                // Damping that is proportional to the velocity. The velocity is updated before the
                // position, so the position step uses the new velocity.
                centerAcc -= gunKickState.gunKickV * speedDecay;
                gunKickState.gunKickV += centerAcc * TickDurationSec;
                gunKickState.gunKickPos += gunKickState.gunKickV * TickDurationSec;

                // Past the limit, the position is pinned to the limit on the same side and that
                // axis's velocity is zeroed, so it does not keep pushing outward.
                if (Math.Abs(gunKickState.gunKickPos.X) > limit.X) {
                    gunKickState.gunKickV.X = 0f;
                    gunKickState.gunKickPos.X = Math.Sign(gunKickState.gunKickPos.X) * limit.X;
                }
                if (Math.Abs(gunKickState.gunKickPos.Y) > limit.Y) {
                    gunKickState.gunKickV.Y = 0f;
                    gunKickState.gunKickPos.Y = Math.Sign(gunKickState.gunKickPos.Y) * limit.Y;
                }

                // Offsets are in degrees. The negated Y offset drives yaw and the X offset drives
                // pitch.
                gunKickState.rotation = Quaternion.CreateFromYawPitchRoll(MathHelper.ToRadians(-gunKickState.gunKickPos.Y), MathHelper.ToRadians(gunKickState.gunKickPos.X), 0f);
            }
            /// <summary>
            /// Camera recoil. Unlike gun kick, each shot replaces the velocity instead of adding to
            /// it, and the offset is stopped at zero whenever it crosses the centre.
            /// </summary>
            internal void UpdateViewKick(GameState gs, ulong charId, ref ViewKickState viewKickState, ref CharacterSheetParams charSheetParams, ref RNGState rngState) {
                bool isFiring = false;
                for (int i = 0; i < gs.tables.weaponShotEffect.count; ++i) {
                    if (gs.tables.weaponShotEffect.data[i].shooter == charId && gs.tables.weaponShotEffect.data[i].shotTime == gs.Time) {
                        isFiring = true;
                        break;
                    }
                }

                if (isFiring) {
                    // A shot counts as first when both position and velocity are near zero. The
                    // result is stored on the state for other readers.
                    viewKickState.isFirstShot = viewKickState.viewKickPos.LengthSquared() < 0.0001f && viewKickState.viewKickV.LengthSquared() < 0.0001f;
                    viewKickState.newViewKickV.X = gs.NextRandomFloat(ref rngState) * (charSheetParams.viewKickVMaxX - charSheetParams.viewKickVMinX) + charSheetParams.viewKickVMinX;
                    viewKickState.newViewKickV.Y = gs.NextRandomFloat(ref rngState) * (charSheetParams.viewKickVMaxY - charSheetParams.viewKickVMinY) + charSheetParams.viewKickVMinY;
                    if (viewKickState.isFirstShot) {
                        viewKickState.bullets = 0;
                    } else {
                        // On an axis where the new kick points back toward the centre, the kick is
                        // cut to one sixteenth.
                        if (viewKickState.viewKickPos.X * viewKickState.newViewKickV.X < 0f) {
                            viewKickState.newViewKickV.X /= 16f;
                        }
                        if (viewKickState.viewKickPos.Y * viewKickState.newViewKickV.Y < 0f) {
                            viewKickState.newViewKickV.Y /= 16f;
                        }
                    }
                    // The reduction for early bullets applies on the first shot too, because
                    // bullets was just reset to 0 there.
                    if (viewKickState.bullets < charSheetParams.viewKickReducedKickBullets) {
                        viewKickState.newViewKickV *= charSheetParams.viewKickReducedKickPercent;
                    }
                    viewKickState.viewKickV = viewKickState.newViewKickV;
                    viewKickState.bullets++;
                }

                Vector2 direction = viewKickState.viewKickPos.LengthSquared() > 0.0001f ? -Vector2.Normalize(viewKickState.viewKickPos) : Vector2.Zero;
                // The pull toward the centre drops to one sixteenth on an axis where the velocity
                // is already heading back. No damping term is applied here.
                viewKickState.viewKickCenterAcc.X = direction.X * (viewKickState.viewKickPos.X * viewKickState.viewKickV.X < 0f ? charSheetParams.viewKickCenterAccMagnitude / 16f : charSheetParams.viewKickCenterAccMagnitude);
                viewKickState.viewKickCenterAcc.Y = direction.Y * (viewKickState.viewKickPos.Y * viewKickState.viewKickV.Y < 0f ? charSheetParams.viewKickCenterAccMagnitude / 16f : charSheetParams.viewKickCenterAccMagnitude);
                viewKickState.viewKickV += viewKickState.viewKickCenterAcc * TickDurationSec;
                viewKickState.viewKickPos += viewKickState.viewKickV * TickDurationSec;
                // Roll follows half the horizontal velocity and is integrated separately. It does
                // not feed into the rotation below.
                viewKickState.viewKickRollV = viewKickState.viewKickV.X / 2f;
                viewKickState.viewKickRollPos += viewKickState.viewKickRollV * TickDurationSec;

                if (Math.Abs(viewKickState.viewKickPos.X) > charSheetParams.viewKickYawLimit) {
                    viewKickState.viewKickV.X = 0f;
                    viewKickState.viewKickPos.X = Math.Sign(viewKickState.viewKickPos.X) * charSheetParams.viewKickYawLimit;
                }
                if (Math.Abs(viewKickState.viewKickPos.Y) > charSheetParams.viewKickPitchLimit) {
                    viewKickState.viewKickV.Y = 0f;
                    viewKickState.viewKickPos.Y = Math.Sign(viewKickState.viewKickPos.Y) * charSheetParams.viewKickPitchLimit;
                }
                // A sign change between last tick's and this tick's position means the axis
                // crossed zero. That axis is then stopped at exactly zero, and horizontal roll is
                // cleared as well, so the view does not overshoot past the centre.
                if (viewKickState.prevViewKickPos.X * viewKickState.viewKickPos.X < 0f) {
                    viewKickState.viewKickV.X = 0f;
                    viewKickState.viewKickPos.X = 0f;
                    viewKickState.viewKickRollPos = 0f;
                    viewKickState.viewKickRollV = 0f;
                }
                if (viewKickState.prevViewKickPos.Y * viewKickState.viewKickPos.Y < 0f) {
                    viewKickState.viewKickV.Y = 0f;
                    viewKickState.viewKickPos.Y = 0f;
                }
                // Stored after the clamps and zeroing so the next tick's crossing test compares
                // final positions.
                viewKickState.prevViewKickPos = viewKickState.viewKickPos;

                viewKickState.rotation = Quaternion.CreateFromYawPitchRoll(MathHelper.ToRadians(-viewKickState.viewKickPos.Y), MathHelper.ToRadians(viewKickState.viewKickPos.X), 0f);
            }
            /// <summary>
            /// Closes the knife window opened by StartKnifeHit once hitTime is reached, which
            /// allows the next swing.
            /// </summary>
            internal void FinishKnifeHit(GameState gs, ulong charID, ref KnifeState knifeState) {
                if (knifeState.state == KnifeState.State.Active && knifeState.hitTime <= gs.Time) {
                    knifeState.state = KnifeState.State.Disable;
                }
            }
            /// <summary>
            /// Acts only in the Disable state, so a swing cannot restart while one is active. The
            /// shot and its hit effect share one gameEntity id. Both damage fields use
            /// knifeDamageMin, so damage does not vary over the knife's range. hitTime marks when
            /// FinishKnifeHit will re-enable swinging.
            /// </summary>
            internal void StartKnifeHit(GameState gs, ulong actionId, ref KnifeAction knifeAction, ref InputAction action, ulong charId, ref CharacterSheetParams charSheetParams, ref KnifeState knifeState, ref BarrelDirection barrelDirection) {
                if (knifeState.state == KnifeState.State.Disable) {
                    Shot shot = new Shot() { shooter = charId, itemId = 0UL, minDistance = 0f, maxDistance = charSheetParams.knifeRange, damageOnMinDistance = (int)charSheetParams.knifeDamageMin, damageOnMaxDistance = (int)charSheetParams.knifeDamageMin, percent = charSheetParams.knifeDamagePercent, armorPenetration = 1f, tick = action.observeTime, origin = barrelDirection.gunPosition, direction = barrelDirection.gunDirection, radius = charSheetParams.knifeRadius, mannequinAtGunPoint = 1UL, hitBoxType = barrelDirection.hitBoxType, damageType = Damage.DamageType.Knife };
                    WeaponHitEffect hitEffect = new WeaponHitEffect() { shooter = charId, shotTime = action.observeTime, direction = barrelDirection.gunDirection, hitType = Damage.DamageType.Knife };
                    ulong shotID = gs.tables.gameEntity.Next();
                    gs.tables.weaponHitEffect.Add(shotID, ref hitEffect);
                    gs.tables.shot.Add(shotID, ref shot);
                    knifeState.hitTime = gs.Time + charSheetParams.knifeDuration.ToTicks();
                    knifeState.state = KnifeState.State.Active;
                }
            }
            /// <summary>
            /// Moves the current spread toward a target set by the aim, movement and grounded
            /// state, then draws a random angular offset scaled by that spread.
            /// </summary>
            internal void UpdateSpread(GameState gs, ulong charId, ref SpreadState spreadState, ref CharacterSheetParams charSheetParams, ref CharacterState charState, ref RNGState rngState) {
                // Any weapon whose bulletsPerShot is not exactly 1 uses a fixed spreadADS and no
                // rotation, and skips the rest.
                if (charSheetParams.bulletsPerShot != 1f) {
                    spreadState.isAds = charState.aim == CharacterState.Aim.Aim;
                    spreadState.currentSpread = charSheetParams.spreadADS;
                    spreadState.rotation = Quaternion.Identity;
                    return;
                }

                float spreadIncrease = 0;

                spreadState.isAds = false;
                spreadIncrease = charSheetParams.spreadDecayRate;

                // An aim value that is neither Aim nor Hip leaves targetSpread as it was last tick
                // and uses the decay rate.
                if (charState.aim == CharacterState.Aim.Aim) {
                    spreadState.targetSpread = charSheetParams.spreadADS;
                    spreadState.isAds = true;
                } else if (charState.aim == CharacterState.Aim.Hip) {
                    spreadState.targetSpread = charSheetParams.spreadMin;

                    // Moving or airborne raises the target to spreadMax at the move rate; standing
                    // on the ground relaxes it to spreadMin at the decay rate.
                    if (charState.move != CharacterState.Move.Idle || charState.ground != CharacterState.Ground.on) {
                        spreadIncrease = charSheetParams.spreadMoveAddRate;
                        spreadState.targetSpread = charSheetParams.spreadMax;
                    } else {
                        spreadIncrease = charSheetParams.spreadDecayRate;
                        spreadState.targetSpread = charSheetParams.spreadMin;
                    }

                    bool isFiring = false;
                    for (int i = 0; i < gs.tables.weaponShotEffect.count; ++i) {
                        if (gs.tables.weaponShotEffect.data[i].shooter == charId && gs.tables.weaponShotEffect.data[i].shotTime == gs.Time) {
                            isFiring = true;
                            break;
                        }
                    }

                    if (isFiring) {
                        // A shot bumps the spread up to at least spreadFireAdd times spreadMax. It
                        // never lowers a spread that is already larger.
                        spreadState.currentSpread = Math.Max(spreadState.currentSpread, charSheetParams.spreadFireAdd * charSheetParams.spreadMax);
                    }
                }

                // Steps toward the target and snaps on overshoot. For example, current 2.0, target
                // 1.0 and a rate times tick of 0.3 give 1.7, and a step that would pass 1.0 lands
                // on 1.0.
                if (spreadState.currentSpread > spreadState.targetSpread) {
                    spreadState.currentSpread -= spreadIncrease * TickDurationSec;
                    if (spreadState.currentSpread <= spreadState.targetSpread) {
                        spreadState.currentSpread = spreadState.targetSpread;
                    }
                } else {
                    spreadState.currentSpread += spreadIncrease * TickDurationSec;
                    if (spreadState.currentSpread >= spreadState.targetSpread) {
                        spreadState.currentSpread = spreadState.targetSpread;
                    }
                }

                double theta = 2 * Math.PI * gs.NextRandomFloat(ref rngState);
                // Sum of two random draws folded at 1: a sum of 1.4 gives phi = 0.6. If both draws
                // are uniform on [0,1), phi has density 2·phi, which spreads points evenly over
                // the unit disc's area.
                var randomNormal = RandomXoroshiro.NextFloat(ref rngState) + gs.NextRandomFloat(ref rngState);
                var phi = randomNormal > 1f ? 2f - randomNormal : randomNormal;

                var spread = new Vector2(phi * (float)Math.Cos(theta), phi * (float)Math.Sin(theta)) * spreadState.currentSpread;
                // The X and Y components of spread are in degrees. Y drives yaw and X drives
                // pitch.
                spreadState.rotation = Quaternion.CreateFromYawPitchRoll(MathHelper.ToRadians(spread.Y), MathHelper.ToRadians(spread.X), 0f);
            }
            /// <summary>
            /// Running forces the value to 0 before the step, so while running it never exceeds one
            /// tick's gain. Otherwise it climbs and is clamped to [0,1].
            /// </summary>
            internal void UpdateShootCooldown(GameState gs, ulong id, ref ShootCooldown shootCooldown, ref CharacterState charState, ref CharacterSheetParams charSheetParam) {
                if (charState.move == CharacterState.Move.Run) {
                    shootCooldown.value = 0f;
                }
                shootCooldown.value = Utility.Clamp01(shootCooldown.value + charSheetParam.enableToShootChangeSpeed * TickDurationSec);
            }
            /// <summary>
            /// Refills jump power by jumpCDRegainSpeed each second of ticks and clamps it to [0,1].
            /// The character state is not read.
            /// </summary>
            internal void UpdateJumpCooldown(GameState gs, ulong id, ref JumpCooldown jumpCooldown, ref CharacterState charState, ref CharacterSheetParams charSheetParam) {
                float jumpCooldownIncrease = charSheetParam.jumpCDRegainSpeed * TickDurationSec;

                jumpCooldown.power += jumpCooldownIncrease;
                jumpCooldown.power = Utility.Clamp01(jumpCooldown.power);
            }
            /// <summary>
            /// The tiers are tested from the highest down, so the largest threshold reached wins.
            /// This assumes maximum ≥ medium ≥ minimum. The damage is self-inflicted: maxHp times
            /// the tier fraction, truncated. For example, 100 × 0.35 gives 35.
            /// </summary>
            internal void ApplyFallDamage(GameState gs, ulong charID, ref CharacterController ctrl, ref CharacterSheetParams charSheetParam, ref Health health, ref BodyVelocity vel, ref Avatar avatar) {

                if (ctrl.fallSpeed >= charSheetParam.fallDamageSpeedMaximum) {
                    gs.tables.damage.Add(gs.tables.gameEntity.Next(), new Damage() { healthAmount = (int)(health.maxHp * charSheetParam.fallDamageMaximum), victimAvatar = charID, attackerAvatar = charID, attackerClient = avatar.client, dmgType = Damage.DamageType.GroundHit });
                } else if (ctrl.fallSpeed >= charSheetParam.fallDamageSpeedMedium) {
                    gs.tables.damage.Add(gs.tables.gameEntity.Next(), new Damage() { healthAmount = (int)(health.maxHp * charSheetParam.fallDamageMedium), victimAvatar = charID, attackerAvatar = charID, attackerClient = avatar.client, dmgType = Damage.DamageType.GroundHit });
                } else if (ctrl.fallSpeed >= charSheetParam.fallDamageSpeedMinimum) {
                    gs.tables.damage.Add(gs.tables.gameEntity.Next(), new Damage() { healthAmount = (int)(health.maxHp * charSheetParam.fallDamageMinimum), victimAvatar = charID, attackerAvatar = charID, attackerClient = avatar.client, dmgType = Damage.DamageType.GroundHit });
                }
            }
            internal void ApplyLethalSpeedDamage(GameState gs, ulong id, ref Health health, ref BodyVelocity vel, ref Avatar avatar) {

                // Adds damage equal to maxHp when the downward speed (the negated Y velocity)
                // exceeds the fixed threshold.
                if (-vel.linearVelocity.Y > 22f) {
                    gs.tables.damage.Add(gs.tables.gameEntity.Next(), new Damage() { healthAmount = health.maxHp, victimAvatar = id, attackerAvatar = id, attackerClient = avatar.client, dmgType = Damage.DamageType.LethalSpeed });
                }
            }
            /// <summary>
            /// Breath state machine. It is shared with UpdateEndurance, which moves Holding to
            /// Exhausted when endurance runs out. Here, amplitudeCoefficient is moved toward 0
            /// while holding, toward 1 normally, and toward sniperSwayAmplitudeMultiplier when
            /// exhausted.
            /// </summary>
            internal void UpdateSniperSway(GameState gs, ulong avatarID, ref CharacterSheetParams charSheetParams, ref Aiming aiming, ref SniperSway sniperSway, ref CharacterState charState, ref Endurance endurance) {
                // The hold-breath request survives only when fully aimed in (normalizedTime
                // exactly 1) and the sheet's sniper value is 1.
                charState.holdBreathTrigger = charState.holdBreathTrigger && aiming.normalizedTime == 1f && charSheetParams.sniper == 1f;

                switch (charState.breath) {
                    case CharacterState.Breath.Normal:
                        // Entering Holding returns at once, so the amplitude is not changed on the
                        // tick of the switch.
                        if (charState.holdBreathTrigger && endurance.endurance >= charSheetParams.enduranceRequiredToHoldBreath) {
                            charState.breath = CharacterState.Breath.Holding;
                            return;
                        }
                        sniperSway.amplitudeCoefficient += charSheetParams.sniperSwayStabilizationSpeed * TickDurationSec;
                        sniperSway.amplitudeCoefficient = Math.Min(1f, sniperSway.amplitudeCoefficient);
                        return;
                    case CharacterState.Breath.Holding:
                        sniperSway.amplitudeCoefficient -= charSheetParams.sniperSwayStabilizationSpeed * TickDurationSec;
                        sniperSway.amplitudeCoefficient = Math.Max(0f, sniperSway.amplitudeCoefficient);
                        if (!charState.holdBreathTrigger) {
                            charState.breath = CharacterState.Breath.Normal;
                        }
                        return;
                    case CharacterState.Breath.Exhausted:
                        sniperSway.amplitudeCoefficient += charSheetParams.sniperSwayIncreaseSpeed * TickDurationSec;
                        // Once the amplitude reaches the multiplier, the current endurance is
                        // saved as the starting point for the Recovering interpolation.
                        if (sniperSway.amplitudeCoefficient >= charSheetParams.sniperSwayAmplitudeMultiplier) {
                            sniperSway.amplitudeCoefficient = charSheetParams.sniperSwayAmplitudeMultiplier;
                            sniperSway.enduranceBeforeRegaining = endurance.endurance;
                            charState.breath = CharacterState.Breath.Recovering;
                        }
                        return;
                    case CharacterState.Breath.Recovering:
                        if (endurance.endurance >= charSheetParams.enduranceRequiredToHoldBreath) {
                            charState.breath = CharacterState.Breath.Normal;
                            sniperSway.amplitudeCoefficient = 1f;
                            return;
                        }
                        // Linear blend from the multiplier back to 1 as endurance climbs from the
                        // saved value to the required value. With saved 0, required 50, current 25
                        // and a multiplier of 3, recovered is 0.5 and the amplitude is 0.5 + 3 ×
                        // 0.5 = 2.
                        float recovered = (endurance.endurance - sniperSway.enduranceBeforeRegaining) / (charSheetParams.enduranceRequiredToHoldBreath - sniperSway.enduranceBeforeRegaining);
                        sniperSway.amplitudeCoefficient = recovered + charSheetParams.sniperSwayAmplitudeMultiplier * (1f - recovered);
                        return;
                    default:
                        return;
                }
            }
            /// <summary>
            /// Self-inflicted Suicide damage row. healthAmount is left at its default.
            /// </summary>
            internal void ApplySuicide(GameState gs, ulong actionId, ref Suicide suicide, ulong avatarId, ref Avatar avatar) {
                gs.tables.damage.Add(gs.tables.gameEntity.Next(), new Damage() { victimAvatar = avatarId, attackerAvatar = avatarId, attackerClient = avatar.client, dmgType = Damage.DamageType.Suicide });
            }
            /// <summary>
            /// Adds a damage row with a fixed amount of 100, crediting the mine's owner as attacker
            /// and the avatar's client as the attacker client.
            /// </summary>
            internal void ApplyMineDamage(GameState gs, ulong mineID, ref Mine mine, ulong avatarId, ref Avatar avatar) {
                gs.tables.damage.Add(gs.tables.gameEntity.Next(), new Damage() { healthAmount = 100, victimAvatar = mineID, attackerAvatar = mine.owner, attackerClient = avatar.client, dmgType = Damage.DamageType.Suicide });
            }
            internal void SetStartPlayingTime(ref ClientMetaData score, int t) {
                score.startPlayingTime = t;
            }
            internal void SelectBodyStateCard(GameState gs, ulong charID, ref CharacterState state, ref CharacterStateCards cards, ulong cardID, ref CardToUse bodyCardToUse) {
                // The enum value indexes bodyStateID directly, so every body value must lie inside
                // that table. The move and aim selectors below follow the same rule.
                bodyCardToUse.card = GameState.bodyStateID[(int)state.body];
            }
            internal void SelectMoveStateCard(GameState gs, ulong charID, ref CharacterState state, ref CharacterStateCards cards, ulong cardID, ref CardToUse moveCardToUse) {
                moveCardToUse.card = GameState.moveStateID[(int)state.move];
            }
            internal void SelectAimStateCard(GameState gs, ulong charID, ref CharacterState state, ref CharacterStateCards cards, ulong cardID, ref CardToUse aimCardToUse) {
                aimCardToUse.card = GameState.aimStateID[(int)state.aim];
            }
            /// <summary>
            /// Acts only when the current weapon differs from the one already recorded, so the
            /// lookups run once per weapon switch. The weapon-state card index comes from the
            /// possession's health: below 60 gives 2, below 80 gives 1, otherwise 0. For example,
            /// 70 gives index 1.
            /// </summary>
            internal void SelectWeaponCards(GameState gs, ulong charID, ref CurrentWeapon currentWeapon, ref CurrentWeaponCard weaponCard, ulong weaponCardID, ref CardToUse cardToUse, ulong weaponStateCardID, ref CardToUse weaponStateCardToUse) {
                if (weaponCard.weapon == currentWeapon.weapon) {
                    return;
                }
                ulong possession = gs.tables.equippedPossession.GetCopy(currentWeapon.weapon).possession;
                weaponCard.weapon = currentWeapon.weapon;
                cardToUse.card = possession;

                PossessionHealth possessionHealth = default(PossessionHealth);
                // A possession without a health row is given one at 100, and the healthy card,
                // index 0, is chosen.
                if (!gs.profiles.possessionHealth.TryGetCopy(possession, ref possessionHealth)) {
                    gs.profiles.possessionHealth.Add(possession, new PossessionHealth() { health = 100 });
                    weaponStateCardToUse.card = GameState.weaponStateID[0];
                } else if (possessionHealth.health < 60) {
                    weaponStateCardToUse.card = GameState.weaponStateID[2];
                } else if (possessionHealth.health < 80) {
                    weaponStateCardToUse.card = GameState.weaponStateID[1];
                } else {
                    weaponStateCardToUse.card = GameState.weaponStateID[0];
                }
            }
            /// <summary>
            /// normalizedTime ramps toward 0 at the hip and toward 1 in any other aim state. The
            /// clamps let it reach exactly 1, which UpdateSniperSway requires.
            /// </summary>
            internal void UpdateAiming(GameState gs, ulong id, ref Aiming aiming, ref CharacterState characterState, ref CharacterSheetParams characterSheetParams) {
                float aimingSpeed = characterSheetParams.aimingSpeed;
                if (characterState.aim == CharacterState.Aim.Hip) {
                    aiming.normalizedTime = Math.Max(aiming.normalizedTime - aimingSpeed * TickDurationSec, 0f);
                } else {
                    aiming.normalizedTime = Math.Min(aiming.normalizedTime + aimingSpeed * TickDurationSec, 1f);
                }
            }
            /// <summary>
            /// Running empties endurance. Holding breath drains it, and on reaching 0 it switches
            /// breath to Exhausted for UpdateSniperSway. Otherwise it regenerates up to the sheet's
            /// endurance maximum.
            /// </summary>
            internal void UpdateEndurance(GameState gs, ulong id, ref Endurance endurance, ref CharacterState charState, ref CharacterSheetParams charSheetParam) {
                if (charState.move == CharacterState.Move.Run) {
                    endurance.endurance = 0f;
                } else if (charState.breath == CharacterState.Breath.Holding) {
                    endurance.endurance -= charSheetParam.enduranceDepletionHoldBreath * TickDurationSec;
                    if (endurance.endurance <= 0f) {
                        endurance.endurance = 0f;
                        charState.breath = CharacterState.Breath.Exhausted;
                    }
                } else {
                    endurance.endurance = Math.Min(endurance.endurance + charSheetParam.enduranceRegen * TickDurationSec, charSheetParam.endurance);
                }
            }
            /// <summary>
            /// Merges live scores into the total and best scores field by field through reflection.
            /// The two mask fields are ORed into the total. Float fields and all other fields,
            /// which the unboxing casts require to be int, are added into the total and replace
            /// best when larger. Every live field is then cleared. For example, live 3, total 10
            /// and best 2 give total 13, best 3 and live 0.
            /// </summary>
            internal void MergeScores(GameState gs, ulong clientID, ref UpdateTotalAndBestScore add, ref ClientScore totalScore, ref ClientScore bestScore, ref ClientScore liveScore) {
                foreach (FieldInfo field in typeof(ClientScore).GetFields()) {
                    if (field.Name == "killedEnemyTeam") {
                        totalScore.killedEnemyTeam |= liveScore.killedEnemyTeam;
                        liveScore.killedEnemyTeam = 0;
                    } else if (field.Name == "rescuedTeam") {
                        totalScore.rescuedTeam |= liveScore.rescuedTeam;
                        liveScore.rescuedTeam = 0;
                    } else if (field.FieldType == typeof(float)) {
                        float live = (float)field.GetValue(liveScore);

                        // SetValue takes an object, so the value is boxed, written and copied back
                        // into the ref; writing through a temporary copy alone would leave the ref
                        // unchanged.
                        object boxedTotal = totalScore;
                        field.SetValue(boxedTotal, (float)field.GetValue(totalScore) + live);
                        totalScore = (ClientScore)boxedTotal;

                        object boxedLive = liveScore;
                        field.SetValue(boxedLive, 0f);
                        liveScore = (ClientScore)boxedLive;

                        // Compared against the live value captured before live was cleared, so
                        // best holds the largest single live period.
                        float best = (float)field.GetValue(bestScore);
                        if (live > best) {
                            object boxedBest = bestScore;
                            field.SetValue(boxedBest, live);
                            bestScore = (ClientScore)boxedBest;
                        }
                    } else {
                        int live = (int)field.GetValue(liveScore);

                        object boxedTotal = totalScore;
                        field.SetValue(boxedTotal, (int)field.GetValue(totalScore) + live);
                        totalScore = (ClientScore)boxedTotal;

                        object boxedLive = liveScore;
                        field.SetValue(boxedLive, 0);
                        liveScore = (ClientScore)boxedLive;

                        int best = (int)field.GetValue(bestScore);
                        if (live > best) {
                            object boxedBest = bestScore;
                            field.SetValue(boxedBest, live);
                            bestScore = (ClientScore)boxedBest;
                        }
                    }
                }
            }
            internal void CountShot(GameState gs, ulong shotID, ref WeaponShotEffect effect, ulong avatarID, ref CharacterState charState, ref Avatar avatar, ulong clientID, ref ClientScore score) {
                score.shots++;
                if (charState.aim == CharacterState.Aim.Hip) {
                    score.hipShots++;
                }
            }
            /// <summary>
            /// A headshot needs both a Head hit box and Shot damage, so knife or other damage to
            /// the head does not count. Damage is summed from absoluteDamage.
            /// </summary>
            internal void CountHit(GameState gs, ulong damageID, ref Damage damage, ulong clientID, ref ClientScore score) {
                score.hits++;
                if (damage.hitBoxType == Physics.HitBoxType.Head && damage.dmgType == Damage.DamageType.Shot) {
                    score.headshots++;
                }
                score.damage += damage.absoluteDamage;
            }
            /// <summary>
            /// WeaponOff goes to WeaponIdle; any other state, not only WeaponIdle, goes to
            /// WeaponOff.
            /// </summary>
            internal void ToggleHands(GameState gs, ulong id, ref Hands hands) {
                if (hands.state == Hands.State.WeaponOff) {
                    hands.state = Hands.State.WeaponIdle;
                } else {
                    hands.state = Hands.State.WeaponOff;
                }
            }
            /// <summary>
            /// Regeneration pauses for regenerationCooldown after the last damage. When it resumes,
            /// nextTick is set to lastDamageTime plus the cooldown, which is already due, so
            /// healing starts in the same call. Each call heals at most one step, even if nextTick
            /// is far behind.
            /// </summary>
            internal void Regenerate(GameState gs, ulong id, ref Regeneration regen, ref Health health, ref CharacterSheetParams charSheetParams, ref Avatar avatar, ulong clientID, ref ClientScore liveScore) {

                if (gs.Time - health.lastDamageTime > charSheetParams.regenerationCooldown.ToTicks()) {
                    if (regen.paused) {
                        // At or above the threshold, Math.Max lifts hp to at least maxHp. For
                        // example, with threshold 70, maxHp 100 and hp 75, hp becomes 100.
                        if (health.hp >= (int)charSheetParams.regenerationThreshold) {
                            health.hp = Math.Max(health.maxHp, health.hp); // for cases, when health is above max health. Most often it is mega cards
                        }
                        regen.paused = false;
                        regen.nextTick = health.lastDamageTime + charSheetParams.regenerationCooldown.ToTicks();
                    }
                } else {
                    regen.paused = true;
                }

                if (!regen.paused && regen.nextTick <= gs.Time) {
                    // Heals by at most regenerationAmount and never past maxHp. For example, maxHp
                    // 100, hp 95 and an amount of 10 heal 5, which is also credited to the live
                    // regeneration score.
                    int delta = Math.Min((int)charSheetParams.regenerationAmount, Math.Max(health.maxHp - health.hp, 0)); // when health is above health max
                    health.hp += delta;
                    liveScore.regeneration += delta;
                    regen.nextTick += charSheetParams.regenerationTickTime.ToTicks();
                }
            }
            internal void ApplyCardModifier(GameState gs, ulong cardUseID, ref CardToUse cardToUse, ulong charSheetID, ref CharacterSheetParams charSheet) {
                // Runs the single delegate registered for this card id on the live character
                // sheet. The card id must have an entry.
                gs.cardModificatorActions[cardToUse.card](ref charSheet);
            }
            internal void ApplyCardFieldModifiers(GameState gs, ulong cardUseID, ref CardToUse cardToUse, ulong charSheetID, ref CharacterSheetParams charSheet) {
                // actions and ps are parallel lists for the card, so ps must be at least as long
                // as actions. Each delegate gets its own parameter at the same index.
                List<CardFieldProcessorDelegate> actions = gs.cardModificatorActions2[cardToUse.card];
                List<float> ps = gs.cardModificatorParams2[cardToUse.card];
                for (int i = 0; i < actions.Count; ++i) {
                    actions[i](ref charSheet, ps[i]);
                }
            }
            /// <summary>
            /// Overwrites the live sheet with its base copy. Card modifiers applied afterwards then
            /// start from base values instead of compounding on the previous result.
            /// </summary>
            internal void ResetCharacterSheet(GameState gs, ulong charID, ref CharacterSheetParams characterSheetParams, ref CharacterSheet charSheet, ulong baseCharSheetID, ref CharacterSheetParams baseCharacterSheetParams) {
                characterSheetParams = baseCharacterSheetParams;
            }
        }
    }
}
