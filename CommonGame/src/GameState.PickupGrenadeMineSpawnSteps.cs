/*
 * Runs game-state passes over the shared tables: expiring and picking up drops, weapon switching,
 * the grenade throw cycle and its explosions, kick message expiry, mine triggering and
 * destruction, and avatar spawning with loadout equipping. Each pass runs a prepared join query
 * whose delegate receives row ids and components by ref, so it edits rows in place and adds new
 * rows keyed by ids from gameEntity.Next(). Most passes queue removals on deferred deleters, and
 * some of them call tables.Commit afterwards. Within a method the order matters: PickupDrops
 * commits the automatic pickups before handling take-drop actions, GrenadesCountDown spawns
 * grenades before exploding them, and avatar creation adds the EquipAvatarLoadout rows that the
 * equip pass reads right after.
 */
using System;
using System.Linq;


using Common.Debug;
using BEPUutilities;

namespace Common.Game
{
    /// Game logic common to Client and Server
    public partial class GameState
    {
        /// <summary>
        /// Prepared join queries used by the methods below; Exec takes a state value plus the table
        /// sets to read, and its delegate gets each matched id with ref components, so writes in
        /// the delegate land in the rows themselves.
        /// </summary>
        ES.Query.Entity1JoinTo0By0<GameStateTables>.E1Components2cc<Transformation, Drop>.Entity2JoinTo1By2<GameStateTables>.E2Components3ccc<Avatar, Transformation, CharacterSheetParams>.Prepared queryAvatarSelfTake;
        ES.Query.Entity1JoinTo0By0<InputActionTables>.E1Components2cc<TakeDropAction, InputAction>.Entity2JoinTo1By2<GameStateTables>.E2Components3ccc<Health, Transformation, CharacterSheetParams>.Prepared queryAction;
        ES.Query.Entity1JoinTo0By0<GameStateTables>.E1Components2cc<Drop, Transformation>.Prepared queryDrop;
        ES.Query.Entity1JoinTo0By0<GameStateTables>.E1Components1c<Health>.Prepared queryHealth;
        ES.Query.Entity1JoinTo0By0<GameStateTables>.E1Components3ccc<Weapon, WeaponAmmo, EquippedItem>.Entity2JoinTo1By3<ItemTables>.E2Components1f<Item>.Prepared queryWeaponAmmo;
        ES.Query.Entity1JoinTo0By0<GameStateTables>.E1Components2tc<ChangingWeapon, Weapon>.Entity2JoinTo1By2<GameStateTables>.E2Components2cc<CharacterSheetParams, CurrentWeapon>.Prepared queryChangingWeapons;
        ES.Query.Entity1JoinTo0By0<GameStateTables>.E1Components2cc<Weapon, ChangingWeapon>.Prepared queryWeapons;
        ES.Query.Entity1JoinTo0By0<InputActionTables>.E1Components1c<ThrowGrenade>.Entity2JoinTo1By1<GameStateTables>.E2Components3ccc<Avatar, GrenadeState, CharacterSheetParams>.Prepared queryGrenadeState;
        ES.Query.Entity1JoinTo0By0<GameStateTables>.E1Components5ccccc<Avatar, Transformation, GrenadeState, Look, CharacterSheetParams>.Prepared queryGrenadesSwing;
        ES.Query.Entity1JoinTo0By0<GameStateTables>.E1Components2tc<Grenade, Transformation>.Prepared queryGrenadesToExplode;
        ES.Query.Entity1JoinTo0By0<GameStateTables>.E1Components2tc<Mine, Transformation>.Prepared queryMine;
        ES.Query.Entity1JoinTo0By0<GameStateTables>.E1Components2cc<Zombie, Transformation>.Prepared queryZombie;
        ES.Query.Entity1JoinTo0By0<GameStateTables>.E1Components2cc<Avatar, Transformation>.Prepared queryAvatar;
        ES.Query.Entity1JoinTo0By0<GameStateTables>.E1Components1c<Death>.Entity2JoinTo1By1<GameStateTables>.E2Components2cc<Mine, Transformation>.Prepared queryMineDeaths;
        /// <summary>
        /// Yields CreateAvatar messages keyed by client id, read only by
        /// CreateAvatarFromSpawnMessages.
        /// </summary>
        ES.Query.Entity1JoinTo0By0<GameStateTables>.E1Components1c<CreateAvatar>.Prepared query;
        /// <summary>
        /// Chains an Equipped entry to its EquipAvatarLoadout row, then to the avatar with its
        /// CurrentWeapon, then to the user's Possession and the Item behind it, which gives one
        /// delegate call per equipped possession of a spawning avatar.
        /// </summary>
        ES.Query.Entity1JoinTo0By0<UserTables>.E1Components1c<Equipped>.Entity2JoinTo1By1<GameStateTables>.E2Components1c<EquipAvatarLoadout>.Entity3JoinTo2By1<GameStateTables>.E3Components2cc<Avatar, CurrentWeapon>.Entity4JoinTo1By1<UserTables>.E4Components1c<Possession>.Entity5JoinTo4By1<ItemTables>.E5Components1c<Item>.Prepared equipQuery;
        /// <summary>
        /// Yields each fitted weapon modifier with its possession and mod item; the equip pass
        /// filters the rows by weapon possession itself.
        /// </summary>
        ES.Query.Entity1JoinTo0By0<UserTables>.E1Components1c<FittedWeaponModifier>.Entity2JoinTo1By1<UserTables>.E2Components1c<Possession>.Entity3JoinTo2By1<ItemTables>.E3Components2cc<Item, WeaponModifier>.Prepared weaponModsQuery;
        /// <summary>
        /// SwingTime is the delay from throw input to grenade release, and CooldownTime is the
        /// delay from release until the next throw; both are converted with ToTicks before being
        /// added to Time.
        /// </summary>
        const float SwingTime = 0.8f, CooldownTime = 0.5f;
        /// <summary>
        /// Removes every drop whose dissapearTime has been reached, equality included; this method
        /// calls no Commit itself.
        /// </summary>
        public void DeleteDrops()
        {
            // The drop row goes through a deferred deleter because the pass is iterating the drop
            // table, while the transformation row is deleted right away.
            var deleter = this.tables.GetDeferredDeleter(this.tables.drop);

            this.tables.drop.ForEach(this, (GameState gs, ulong dropId, ref Drop drop) =>
            {
                if (drop.dissapearTime > gs.Time)
                    return;

                deleter.Delete(dropId);
                gs.tables.transformation.Delete(dropId);
            });
        }

        public void PickupDrops()
        {
            // Pickup effects added below all expire at this time, Time plus 1f converted by
            // ToTicks.
            var endTime = Time + 1f.ToTicks();

            // Picked-up drops are queued here rather than deleted while the join is iterating; the
            // Commit after this pass applies them before explicit take-drop actions run.
            var dropDeleter = this.tables.GetDeferredDeleter(this.tables.drop);
            var transformDeleter = this.tables.GetDeferredDeleter(this.tables.transformation);

            // Automatic pickup: each drop is tested against each avatar given by the join, and one
            // within reach is consumed at once.
            this.queryAvatarSelfTake.Exec(this, this.tables, this.tables,
                delegate(GameState gs, ulong dropId, ref Transformation dropTransform,
                    ref Drop drop, ulong avatarId, ref Avatar avatar, ref Transformation avatarTransform,
                    ref CharacterSheetParams charSheetParams)
                {
                    Vector3 avatarPos = avatarTransform.position;
                    // Reach is split into a horizontal test with Y zeroed and a separate vertical
                    // test against pickupDistanceV.
                    Vector3 avatarPosH = avatarTransform.position; avatarPosH.Y = 0;

                    Vector3 dropPos = dropTransform.position;
                    Vector3 dropPosH = dropTransform.position; dropPosH.Y = 0;
                    // Squared horizontal distance is compared so no square root is needed; a drop
                    // offset by (0.6, 0.6) gives 0.72 and is in reach, while (0.7, 0.7) gives 0.98
                    // and is skipped.
                    if (Vector3.DistanceSquared(dropPosH, avatarPosH) > 0.80999994f)
                        return;

                    if (Math.Abs(avatarPos.Y - dropTransform.position.Y) > pickupDistanceV)
                        return;

                    // Pickup!
                    if (drop.type == DropType.Health)
                    {
                        var pickupHealth = charSheetParams.pickupHealth;
                        // queryHealth walks every health row and updates only the avatar's row,
                        // with the amount passed in as the state value.
                        this.queryHealth.Exec(pickupHealth, this.tables,
                            delegate(int amount_, ulong healthId, ref Health health)
                            {
                                if (healthId != avatarId)
                                    return;

                                // Health is capped at 1000: hp 950 plus a pickup of 100 yields
                                // 1000, not 1050.
                                health.hp = Math.Min(health.hp + amount_, 1000);
                            }
                        );

                        // The effect row reuses the drop id, so the drop's identity lives on for
                        // client feedback after the drop itself is gone.
                        gs.tables.pickupEffect.Add(dropId, new PickupEffect()
                        {
                            type = DropType.Health,
                            pickuper = avatarId,
                            amount = (uint)pickupHealth,
                            dissapearTime = endTime
                        });
                    }
                    else
                    {
                        // Any drop type other than Health is handled as ammo and recorded with
                        // type Ammo.
                        var pickupAmmo = (uint)charSheetParams.pickupAmmo;
                        // Every weapon owned by the avatar receives the full pickupAmmo amount,
                        // not just the current weapon.
                        this.queryWeaponAmmo.Exec(pickupAmmo, this.tables, this.items,
                            delegate(uint amount_, ulong weaponId, ref Weapon weapon,
                                ref WeaponAmmo weaponAmmo, ref EquippedItem eq, ulong itemId, ref Item item)
                            {
                                if (weapon.owner != avatarId)
                                    return;

                                // Inventory ammo is capped at 1000: 980 plus 50 yields 1000.
                                weaponAmmo.ammoInInventory = Math.Min(
                                    weaponAmmo.ammoInInventory + amount_, 1000u
                                );
                            }
                        );

                        gs.tables.pickupEffect.Add(dropId, new PickupEffect()
                        {
                            type = DropType.Ammo,
                            pickuper = avatarId,
                            amount = pickupAmmo,
                            dissapearTime = endTime
                        });
                    }

                    // The drop and its transformation are both queued, so no later avatar in this
                    // pass can take the same drop once Commit runs.
                    dropDeleter.Delete(dropId);
                    transformDeleter.Delete(dropId);
                }
            );

            // Applies the queued deletions, so the take-drop pass below only sees drops that were
            // not picked up automatically.
            this.tables.Commit();

            // Explicit take-drop actions pick the single nearest drop inside the same reach and
            // add health, capped at 1000 as in the automatic pass, or ammo without that cap.
            this.queryAction.Exec(this, this.inputActions, this.tables,
                delegate(GameState gs, ulong actionId, ref TakeDropAction takeDropAction,
                    ref InputAction inputAction, ulong avatarId, ref Health health, ref Transformation transform,
                    ref CharacterSheetParams charSheetParams)
                {
                    // A dropId of 0 marks that no candidate was found; dropDistance starts at
                    // float.MaxValue so the first drop in reach always wins the comparison.
                    var dropId = 0UL;
                    var dropItem = new Drop();
                    var dropDistance = float.MaxValue;

                    var pos_ = transform.position;
                    var posH = transform.position; posH.Y = 0;
                    // pos_ is passed as the query state and arrives as pos__, used for the
                    // vertical test, while posH is captured for the horizontal one.
                    this.queryDrop.Exec(pos_, this.tables,
                        delegate(Vector3 pos__, ulong id, ref Drop drop, ref Transformation dropTransform)
                        {
                            var dropPosH = dropTransform.position; dropPosH.Y = 0;
                            var distanceSq = Vector3.DistanceSquared(dropPosH, posH);
                            // Unlike the automatic pass, both limits are strict here, and the last
                            // check keeps the nearest candidate: drops at squared distances 0.5
                            // and 0.2 end with the 0.2 one chosen.
                            if (distanceSq < 0.80999994f
                                && Math.Abs(pos__.Y - dropTransform.position.Y) < pickupDistanceV
                                && distanceSq < dropDistance)
                            {
                                dropDistance = distanceSq;
                                dropItem = drop;
                                dropId = id;
                            }
                        }
                    );

                    if (dropId != 0)
                    {
                        if (dropItem.type == DropType.Health)
                        {
                            // Healing goes through the Health row joined to the action rather than
                            // a scan of queryHealth.
                            var healAmount = charSheetParams.pickupHealth;
                            // The avatar's health row is updated directly here, clamped to
                            // 1000.
                            health.hp = Math.Min(health.hp + healAmount, 1000);
                            gs.tables.pickupEffect.Add(dropId, new PickupEffect()
                            {
                                type = DropType.Health,
                                pickuper = avatarId,
                                amount = (uint)healAmount,
                                dissapearTime = endTime
                            });
                        }
                        else
                        {
                            var pickupAmmo = (uint)charSheetParams.pickupAmmo;
                            // As in the automatic pass, each weapon owned by the avatar gets the
                            // full amount.
                            this.queryWeaponAmmo.Exec(pickupAmmo, this.tables, this.items,
                                delegate(uint amount_, ulong weaponId, ref Weapon weapon,
                                    ref WeaponAmmo weaponAmmo, ref EquippedItem eq, ulong itemId, ref Item item)
                                {
                                    if (weapon.owner != avatarId)
                                        return;
                                    
                                    weaponAmmo.ammoInInventory += amount_;
                                }
                            );
                            gs.tables.pickupEffect.Add(dropId, new PickupEffect()
                            {
                                type = DropType.Ammo,
                                pickuper = avatarId,
                                amount = pickupAmmo,
                                dissapearTime = endTime
                            });
                        }

                        // These deletions happen directly rather than through the deferred
                        // deleters, and no Commit follows them in this method.
                        gs.tables.drop.Delete(dropId);
                        gs.tables.transformation.Delete(dropId);
                    }
                }
            );

            // Pickup effects added in this call survive, since their time lies after the current
            // Time; only ones whose time has arrived are dropped.
            this.tables.pickupEffect.RemoveAll(c => c.dissapearTime <= this.Time);
        }

        /// <summary>
        /// Completes a weapon switch: each ChangingWeapon row the time-parameterised query yields
        /// is set Inactive, and the avatar's other weapon becomes current and starts its Show
        /// phase.
        /// </summary>
        public void ChangingWeapons()
        {
            // The avatar's id comes from the join, and the scan below uses it to find that
            // avatar's weapons.
            this.queryChangingWeapons.Exec(this, this.tables, this.tables, this.Time,
                delegate(GameState gs, ulong weaponID, ref ChangingWeapon changingWeapon, ref Weapon weapon,
                    ulong avatarID, ref CharacterSheetParams charSheetParams, ref CurrentWeapon currentWeapon)
                {
                    changingWeapon.state = ChangingWeapon.State.Inactive;

                    var weaponId = 0UL;
                    // Scans every weapon in the tables and keeps those with the same owner,
                    // skipping the weapon that just finished; if several match, the last one seen
                    // becomes current.
                    this.queryWeapons.Exec(this, gs.tables,
                        delegate(GameState gs2, ulong otherWeaponID, ref Weapon otherWeapon, ref ChangingWeapon changingOtherWeapon)
                        {
                            if (otherWeapon.owner != avatarID)
                                return;
                            if (otherWeaponID == weaponID)
                                return;

                            weaponId = otherWeaponID;
                            // endTime 0 with state Show restarts the other weapon's show phase;
                            // for example, with weapons 10 and 11 and row 10 finishing, 10 goes
                            // Inactive, 11 goes Show and becomes the current weapon.
                            changingOtherWeapon.endTime = 0;
                            changingOtherWeapon.state = ChangingWeapon.State.Show;
                        }
                    );
                    // With no other weapon found, currentWeapon is left as it was.
                    if (weaponId != 0)
                        currentWeapon.weapon = weaponId;
                }
            );
        }

        /// <summary>
        /// Drives the grenade cycle ReadyToThrow to Swing to CoolingDown and back, then turns every
        /// grenade the explosion query yields into an explosion.
        /// </summary>
        public void GrenadesCountDown()
        {
            // Throw actions are honoured only in ReadyToThrow; input arriving during Swing or
            // CoolingDown is ignored.
            this.queryGrenadeState.Exec(this, this.inputActions, this.tables,
                delegate(GameState gs, ulong grenadeId, ref ThrowGrenade throwGrenade, ulong avatarId,
                    ref Avatar avatar, ref GrenadeState grenadeState, ref CharacterSheetParams charSheetParams)
                {
                    if (grenadeState.state == GrenadeState.State.ReadyToThrow)
                    {
                        grenadeState.itemId = throwGrenade.itemId;
                        // Release happens SwingTime after the input, while explosionTime counts
                        // from the input too, so a grenade with explosionTime 3 flies for 2.2
                        // after release.
                        grenadeState.countDownTime = gs.Time + SwingTime.ToTicks();
                        grenadeState.explosionTime = gs.Time + throwGrenade.explosionTime.ToTicks();
                        grenadeState.state = GrenadeState.State.Swing;
                    }
                }
            );

            // Second phase: checks every avatar's GrenadeState against Time, so release and
            // cooldown end do not depend on further input.
            this.queryGrenadesSwing.Exec(this, this.tables,
                delegate(GameState gs, ulong avatarId, ref Avatar avatar, ref Transformation transformation,
                    ref GrenadeState grenadeState, ref Look look, ref CharacterSheetParams charSheetParams)
                {
                    if (grenadeState.state == GrenadeState.State.Swing)
                    {
                        if (gs.Time >= grenadeState.countDownTime)
                        {
                            const float speed = 18f;
                            // The grenade gets a new entity id of its own, separate from the
                            // avatar and the action.
                            var grenadeId = gs.tables.gameEntity.Next();
                            gs.tables.grenade.Add(grenadeId, new Grenade()
                            {
                                owner = avatarId,
                                ownerClient = avatar.client,
                                itemId = grenadeState.itemId,
                                minDamage = charSheetParams.grenadeMinDamage,
                                maxDamage = charSheetParams.grenadeMaxDamage,
                                minDamageDistance = charSheetParams.grenadeMinDamageDistance,
                                maxDamageDistance = charSheetParams.grenadeMaxDamageDistance,
                                explosionTime = grenadeState.explosionTime
                            });

                            // The physics body is the description labelled "grenade" in
                            // phyDescTables.
                            gs.tables.body.Add(grenadeId, new Body()
                            {
                                rigidBody = gs.phyDescTables.label.First(p => p.text == "grenade")
                            });

                            // Spawns at the avatar's position raised by avatarHeight, with no
                            // rotation.
                            gs.tables.transformation.Add(grenadeId, new Transformation()
                            {
                                position = transformation.position + (Vector3.Up * charSheetParams.avatarHeight),
                                rotation = Quaternion.Identity
                            });

                            // Launch velocity is the look direction's forward vector times 18.
                            gs.tables.bodyVelocity.Add(grenadeId, new BodyVelocity()
                            {
                                linearVelocity = look.dir.Forward() * speed
                            });
                            
                            // Cooldown runs from release, so with the constants above a throw at
                            // time t releases at t+0.8 and is ready again at t+1.3.
                            grenadeState.state = GrenadeState.State.CoolingDown;
                            grenadeState.countDownTime = gs.Time + CooldownTime.ToTicks();
                        }
                    }
                    else if (grenadeState.state == GrenadeState.State.CoolingDown)
                    {
                        if (gs.Time >= grenadeState.countDownTime)
                            grenadeState.state = GrenadeState.State.ReadyToThrow;
                    }
                }
            );

            // All four rows of each exploding grenade are queued and removed together by the
            // Commit below.
            var deleterGrenade = this.tables.GetDeferredDeleter(this.tables.grenade);
            var deleterBody = this.tables.GetDeferredDeleter(this.tables.body);
            var deleterTransformation = this.tables.GetDeferredDeleter(this.tables.transformation);
            var deleterBodyVelocity = this.tables.GetDeferredDeleter(this.tables.bodyVelocity);

            this.queryGrenadesToExplode.Exec(this, this.tables, this.Time,
                delegate(GameState gs, ulong grenadeId, ref Grenade grenade, ref Transformation transform)
                {
                    // The explosion is a new entity that copies the owner, item and damage falloff
                    // values off the grenade.
                    var explosionId = gs.tables.gameEntity.Next();
                    gs.tables.explosion.Add(explosionId, new Explosion()
                    {
                        culpritAvatar = grenade.owner,
                        culpritClient = grenade.ownerClient,
                        itemId = grenade.itemId,
                        position = transform.position,
                        minDamage = grenade.minDamage,
                        maxDamage = grenade.maxDamage,
                        minDamageDistance = grenade.minDamageDistance,
                        maxDamageDistance = grenade.maxDamageDistance
                    });

                    // The explosion effect shares the explosion's id and expires 2 converted by
                    // ToTicks after now.
                    gs.tables.explosionEffect.Add(explosionId, new ExplosionEffect()
                    {
                        position = transform.position,
                        expireTime = gs.Time + (2).ToTicks()
                    });

                    deleterGrenade.Delete(grenadeId);
                    deleterBody.Delete(grenadeId);
                    deleterTransformation.Delete(grenadeId);
                    deleterBodyVelocity.Delete(grenadeId);
                }
            );
            // Applies the grenade deletions queued in the pass above.
            this.tables.Commit();
        }

        /// <summary>
        /// Turns each KickMessage whose time has come into a kick row under the same id and queues
        /// the message for removal.
        /// </summary>
        public void DeleteKicks()
        {
            var deleter = this.tables.GetDeferredDeleter(this.tables.kickMessage);
            {
                this.tables.kickMessage.ForEach(this, (GameState gs, ulong id, ref KickMessage kickMessage) =>
                {
                    if (kickMessage.time <= gs.Time)
                    {
                        deleter.Delete(id);
                        // AddReplace keeps this harmless if a kick row already exists for the id.
                        gs.tables.kick.AddReplace(id);
                    }
                });
            }
        }

        /// <summary>
        /// Arms mines: when a zombie, or else an avatar not on the owner's team, is within
        /// detection range, the mine's explosion is scheduled explosionDelay after now.
        /// </summary>
        public void MineExplode()
        {
            this.queryMine.Exec(this, this.tables, this.Time,
                delegate(GameState gs, ulong mineID, ref Mine mine, ref Transformation transform)
                {
                    var pos_ = transform.position;
                    // The range is kept squared and compared with squared 3D distance; with
                    // detectionRangeSq 4, a zombie offset by (1, 1, 1) gives 3 and activates the
                    // mine.
                    var detectionRangeSq = mine.detectionRangeSq;
                    var activated = false;

                    // Zombies can activate mines
                    this.queryZombie.Exec(this, this.tables,
                        delegate(GameState gs2, ulong zombieID, ref Zombie zombie, ref Transformation zombieTransform)
                        {
                            if ((zombieTransform.position - pos_).LengthSquared() > detectionRangeSq)
                                return;

                            activated = true;
                        }
                    );

                    // The avatar scan runs only if no zombie triggered the mine.
                    if (!activated)
                    {
                        // Enemy avatars can activate mines
                        var myTeam = 0UL;
                        Avatar ownerAvatar = default(Avatar);
                        // If the owner avatar no longer exists, myTeam stays 0, and avatars on
                        // team 0 are then treated as the owner's team.
                        if (gs.tables.avatar.TryGetCopy(mine.owner, ref ownerAvatar))
                            myTeam = ownerAvatar.team;

                        this.queryAvatar.Exec(this, gs.tables,
                            delegate(GameState gs2, ulong avatarID, ref Avatar avatar, ref Transformation avatarTransform)
                            {
                                if (avatar.team == myTeam)
                                    return;

                                if ((avatarTransform.position - pos_).LengthSquared() > detectionRangeSq)
                                    return;

                                activated = true;
                            }
                        );
                    }

                    if (activated)
                    {
                        mine.activationTime = GameState.MaxTime; // Set to big value to stop multiple explosions
                        mine.explosionTime = gs.Time + mine.explosionDelay;
                    }
                }
            );
        }

        /// <summary>
        /// Destroys each mine joined to a Death row, queueing removal of its mine, transformation,
        /// mannequin and health rows and emitting an explosion in its place.
        /// </summary>
        public void MineDies()
        {
            //Explode explodingMines
            var mineDeleter = this.tables.GetDeferredDeleter(this.tables.mine);
            var transformDeleter = this.tables.GetDeferredDeleter(this.tables.transformation);
            var mannequinDeleter = this.tables.GetDeferredDeleter(this.tables.mannequin);
            var healthDeleter = this.tables.GetDeferredDeleter(this.tables.health);

            this.queryMineDeaths.Exec(this, this.tables, this.tables,
                delegate(GameState gs, ulong deathID, ref Death death,
                    ulong mineID, ref Mine mine, ref Transformation transform)
                {
                    mineDeleter.Delete(mineID);
                    transformDeleter.Delete(mineID);
                    mannequinDeleter.Delete(mineID);
                    healthDeleter.Delete(mineID);

                    var owner = new Avatar();
                    // If the owner avatar is missing, owner keeps its default values, so the
                    // explosion carries the default client while culpritAvatar still names
                    // mine.owner.
                    gs.tables.avatar.TryGetCopy(mine.owner, ref owner);

                    var id = gs.tables.gameEntity.Next();
                    gs.tables.explosion.Add(id, new Explosion()
                    {
                        culpritAvatar = mine.owner,
                        culpritClient = owner.client,
                        position = transform.position,
                        minDamage = mine.minDamage,
                        maxDamage = mine.maxDamage,
                        minDamageDistance = mine.minDamageDistance,
                        maxDamageDistance = mine.maxDamageDistance,
                        itemId = mine.item
                    });
                }
            );
        }

        /// <summary>
        /// Creates a full avatar for each CreateAvatar message, then equips the loadout of every
        /// avatar just created.
        /// </summary>
        public void CreateAvatarFromSpawnMessages()
        {
            //Create avatars from CreateAvatar messages
            if (this.tables.createAvatar.count == 0)
                return;

            // Each message's client id is queued for deletion from useConsumables; the equip pass
            // below consults that table to decide whether equipped consumables are used up.
            var deleter = this.tables.GetDeferredDeleter(this.tables.useConsumables);

            // The first base character sheet is shared by all avatars spawned here; a copy of its
            // params is later given to each equipped weapon.
            var baseCharSheetParamsID = this.cards.baseCharacterSheetParams.First();
            var baseCharSheetParams = this.cards.baseCharacterSheetParams.GetCopy(baseCharSheetParamsID);

            this.query.Exec(this, this.tables,
                delegate(GameState gs, ulong clientID, ref CreateAvatar spawn)
                {
                    // The message id is the client id, used both for this deletion and for the
                    // avatar's client field.
                    deleter.Delete(clientID);

                    //Create avatar from message
                    var avatarID = this.tables.gameEntity.Next();
                    gs.Log.Trace(LogTag.Game, "spawn avatar", avatarID);

                    var userID = this.tables.client.GetCopy(clientID).user;
                    // Picks the first loadout whose account is the client's user.
                    var loadoutID = gs.profiles.loadout.First(
                        delegate(Loadout l) { return l.account == userID; }
                    );

                    // Keyed by the loadout id and pointing at the new avatar, this row is what the
                    // equip query joins through after this pass.
                    this.tables.equipAvatarLoadout.Add(loadoutID, new EquipAvatarLoadout()
                    {
                        avatar = avatarID
                    });

                    this.tables.avatarLoadout.Add(avatarID,
                        new AvatarLoadout() { loadout = loadoutID }
                    );

                    var teamID = spawn.team;
                    this.tables.avatar.Add(avatarID, new Avatar()
                    {
                        client = clientID,
                        team = teamID,
                        spawnTime = gs.Time
                    });

                    this.tables.qteFightAvailability.Add(avatarID, new QteFightAvailability()
                    {
                        availableTime = 0
                    });

                    this.tables.characterSheet.Add(avatarID, new CharacterSheet()
                    {
                        baseCharacterSheet = baseCharSheetParamsID
                    });

                    this.tables.characterSheetParams.Add(avatarID);

                    this.tables.characterState.Add(avatarID, new CharacterState()
                    {
                        body = CharacterState.Body.Stand,
                        move = CharacterState.Move.Idle,
                        aim = CharacterState.Aim.Hip,
                        ground = CharacterState.Ground.off,
                        whyInAir = CharacterState.AirReason.fall,
                    });

                    this.tables.sniperSway.Add(avatarID, new SniperSway()
                    {
                        amplitudeCoefficient = 1f
                    });

                    // Move, body and aim each get their own card-in-use entity bound to the
                    // avatar's sheet but with no card set yet; CharacterStateCards records the
                    // three ids.
                    var moveCardInUse = this.tables.gameEntity.Next();
                    this.tables.cardsToUse.Add(moveCardInUse, new CardToUse()
                    {
                        characterSheet = avatarID
                    });

                    var bodyCardInUse = this.tables.gameEntity.Next();
                    this.tables.cardsToUse.Add(bodyCardInUse, new CardToUse()
                    {
                        characterSheet = avatarID
                    });

                    var aimCardInUse = this.tables.gameEntity.Next();
                    this.tables.cardsToUse.Add(aimCardInUse, new CardToUse()
                    {
                        characterSheet = avatarID
                    });

                    this.tables.characterStateCards.Add(avatarID, new CharacterStateCards()
                    {
                        moveCardInUse = moveCardInUse,
                        bodyCardInUse = bodyCardInUse,
                        aimCardInUse = aimCardInUse
                    });

                    this.tables.spreadState.Add(avatarID, new SpreadState()
                    {
                        rotation = Quaternion.Identity
                    });

                    this.tables.viewKickState.Add(avatarID, new ViewKickState()
                    {
                        rotation = Quaternion.Identity
                    });

                    this.tables.gunKickState.Add(avatarID, new GunKickState()
                    {
                        rotation = Quaternion.Identity
                    });

                    this.tables.currentWeapon.Add(avatarID);
                    this.tables.barrelDirection.Add(avatarID);

                    this.tables.knifeState.Add(avatarID, new KnifeState()
                    {
                        state = KnifeState.State.Disable,
                        hitTime = 0,
                    });

                    // The grenade cycle starts at ReadyToThrow, so the avatar can throw
                    // immediately.
                    this.tables.grenadeState.Add(avatarID, new GrenadeState()
                    {
                        state = GrenadeState.State.ReadyToThrow,
                        countDownTime = 0,
                    });

                    this.tables.rngState.Add(avatarID);

                    // Two more card-in-use entities are made for the current weapon and its state,
                    // recorded in CurrentWeaponCard.
                    var weaponCardInUse = this.tables.gameEntity.Next();
                    this.tables.cardsToUse.Add(weaponCardInUse, new CardToUse()
                    {
                        characterSheet = avatarID
                    });

                    var weaponStateCardInUse = this.tables.gameEntity.Next();
                    this.tables.cardsToUse.Add(weaponStateCardInUse, new CardToUse()
                    {
                        characterSheet = avatarID
                    });

                    this.tables.currentWeaponCard.Add(avatarID, new CurrentWeaponCard()
                    {
                        weaponCardInUse = weaponCardInUse,
                        weaponStateCardInUse = weaponStateCardInUse
                    });

                    this.tables.target.Add(avatarID);

                    gs.matchState.clientMetaData.Assign<int>(clientID, ad.ly.SetStartPlayingTime,
                        gs.Time);

                    // The avatar id is written back into the message row through the ref
                    // parameter.
                    spawn.avatarID = avatarID;
                }
            );

            //Equip the loadout of the avatar
            this.equipQuery.Exec(this, this.profiles, this.tables, this.tables, this.profiles, this.items,
                delegate(GameState gs, ulong equipID, ref Equipped eq, ulong loadoutID,
                    ref EquipAvatarLoadout createAvatarLoadout, ulong avatarID,
                    ref Avatar avatar, ref CurrentWeapon currentWeapon, ulong possID,
                    ref Possession posession, ulong itemID, ref Item item)
                {
                    // Each equipped possession becomes a new entity that links back to the
                    // possession and records avatar, item and slot.
                    var equippedItemID = this.tables.gameEntity.Next();

                    this.tables.equippedPossession.Add(equippedItemID,
                        new EquippedPossesion()
                        {
                            possession = possID
                        }
                    );

                    this.tables.equippedItem.Add(equippedItemID, new EquippedItem()
                        {
                            avatar = avatarID,
                            item = itemID,
                            slot = eq.slot
                        }
                    );

                    // Whatever order rows arrive in, primary ends as current: primary always
                    // overwrites, and secondary only fills an empty slot.
                    if (eq.slot == EquipmentSlot.PrimaryWeapon || eq.slot == EquipmentSlot.SecondaryWeapon)
                    {
                        // An avatar can carry a maximum of two weapons
                        if (eq.slot == EquipmentSlot.PrimaryWeapon)
                            currentWeapon.weapon = equippedItemID; // Primary weapon by default
                        if (eq.slot == EquipmentSlot.SecondaryWeapon && currentWeapon.weapon == 0)
                            currentWeapon.weapon = equippedItemID; // Secondary weapon if primary weapon was not equipped

                        this.tables.weapon.Add(equippedItemID, new Weapon() { owner = avatarID });
                        this.tables.weaponTrigger.Add(equippedItemID, new WeaponTrigger()
                        {
                            triggerState = false,
                            prevTriggerState = false
                        });
                        // Each weapon gets its own copy of the base character sheet params, which
                        // its cards can then modify.
                        this.tables.characterSheetParams.Add(equippedItemID, ref baseCharSheetParams);
                        this.tables.weaponAmmo.Add(equippedItemID);
                        this.tables.reloading.Add(equippedItemID, new Reloading() { state = Reloading.State.Inactive });
                        // New weapons begin in the Show phase with endTime 0.
                        this.tables.changingWeapon.Add(equippedItemID, new ChangingWeapon() { endTime = 0, state = ChangingWeapon.State.Show });

                        // Search weapon mods to plug into this weapon
                        var weaponPossesionId = possID;
                        // Scans every fitted modifier and keeps those fitted to this weapon's
                        // possession, adding one WeaponMod entity per match linking the equipped
                        // weapon to the mod item.
                        this.weaponModsQuery.Exec(this, this.profiles, this.profiles, this.items,
                            delegate (GameState gs2, ulong wpID, ref FittedWeaponModifier weaponPossession, ulong pID, ref Possession possession,
                                ulong modItemID, ref Item itm, ref WeaponModifier weaponModifier)
                            {
                                if (weaponPossesionId != weaponPossession.weaponPossession)
                                    return;

                                var weaponModId = this.tables.gameEntity.Next();
                                this.tables.weaponMod.Add(weaponModId, new WeaponMod() { weapon = equippedItemID, mod = modItemID });
                            }
                        );
                    }
                    else if (eq.slot == EquipmentSlot.SuppyItem1 || eq.slot == EquipmentSlot.SuppyItem2)
                    {
                        // The item table decides the bag, checked as mine, then beacon, then
                        // grenade; an item in none of them gets no bag.
                        if (this.items.mine.Exists(itemID))
                            this.tables.mineBag.Add(equippedItemID);
                        else if (this.items.beacon.Exists(itemID))
                            this.tables.beaconBag.Add(equippedItemID);
                        else if (this.items.grenade.Exists(itemID))
                            this.tables.grenadeBag.Add(equippedItemID);

                        // A possession is marked for consumption only when the client has a
                        // useConsumables row and the possession amount is above 0; AddReplace
                        // keeps repeated marks to a single row.
                        if (this.tables.useConsumables.Exists(avatar.client))
                        {
                            if (posession.amount > 0)
                                this.tables.consume.AddReplace(possID);
                        }
                    }
                    else if ((eq.slot == EquipmentSlot.MegaCardWeapon) || (eq.slot == EquipmentSlot.MegaCardArmor))
                    {
                        if (this.tables.useConsumables.Exists(avatar.client))
                        {
                            if (posession.amount > 0)
                                this.tables.consume.AddReplace(possID);
                        }
                    }

                    // 'Apply' cards
                    if (this.cards.card.Exists(itemID))
                    {
                        // Card items in weapon slots apply to the weapon's own sheet through a
                        // mega card keyed by possession id; other card items apply to the avatar's
                        // sheet.
                        if (eq.slot == EquipmentSlot.PrimaryWeapon || eq.slot == EquipmentSlot.SecondaryWeapon)
                        {
                            // Create mega card
                            if (!this.megaCards.card.Exists(possID))
                            {
                                this.megaCards.card.Add(possID, new Card()
                                {
                                    name = item.name
                                });

                                var level = this.profiles.possessionUpgrade.GetCopy(possID).level;
                                this.tables.forgeMegaCardWeapon.Add(possID, new ForgeMegaCardWeapon()
                                {
                                    item = itemID,
                                    weapon = equippedItemID,
                                    level = level
                                });
                            }

                            // This card-in-use row is keyed by the equipped weapon id, with the
                            // mega card's possession id as its card and the weapon as the sheet it
                            // modifies.
                            this.tables.cardsToUse.Add(equippedItemID, new CardToUse()
                            {
                                card = possID,
                                characterSheet = equippedItemID
                            });
                        }
                        else
                        {
                            this.tables.cardsToUse.Add(equippedItemID, new CardToUse()
                            {
                                card = itemID,
                                characterSheet = avatarID
                            });
                        }
                    }
                }
            );
        }
    }
}
