/*
 * Runs the server's zombie lifecycle as processors over the game-state tables. The spawn-logic
 * processor reads the commander state and descriptor, counts zombies, marks spawn points near any
 * transformation as occupied, picks a free point and queues a SpawnZombie request. The spawn
 * processor runs right after it in the same NPC step and turns each request into a full set of
 * zombie components under the request's own entity ID, then deletes the request. The death
 * processor ends a QTE fight the zombie started, strips its components and leaves a Corpse row
 * under the same ID.
 */
using System;
using System.Linq;
using BEPUutilities;
using ES;
using Common.Game;
using Common.Game.Physics;
using Common;

namespace GameServer.NPC{
  
  public static class ZombieDeath{
    
    public static Action<GameState> MakeProcessDeath(QueryExecutor queryExecutor){

      // Joins each Death row to a Zombie through death.victim, so deaths of entities without a
      // zombie component never reach the callback.
      var deathQuery = new Query()
        .Join<GameStateTables>()
        .Components(ts => ts.death)

        .Join<GameStateTables>(ts => ts.death, (Death c) => c.victim)
        .Components(ts => ts.zombie)

        .Prepare(queryExecutor);

      return (GameState gamestate) => {
        var t = gamestate.tables;
        deathQuery.Exec(
          gamestate,
          t,
          t,
          (GameState gs, ulong deathID, ref Death death, ulong zombieID, ref Zombie zombie) =>{
            var t2 = gs.tables;

            // First yields a row ID, and zero is taken as no match; only that one fight with this
            // zombie as attacker is removed per death.
            var qteFightId = t2.qteFight.First(x => x.attacker == zombieID);
            if(qteFightId != 0){
              t2.qteFight.Delete(qteFightId);
            }

            // Components are removed before the corpse is added; the zombie component is among
            // them, so later zombie queries no longer see this ID.
            KillZombie(gs, zombieID);

            // The corpse reuses the zombie's ID and keeps the death's damage type; its destroyTime
            // is the current time plus 8.ToTicks().
            t.corpse.AddReplace(zombieID, new Corpse{
              destroyTime = gs.Time + 8.ToTicks(),
              dmgType = death.dmgType,
            });
          }
        );
       };
    }

    /// <summary>
    /// Deletes every component that MakeProcessorSpawnZombie adds, plus characterSheet, from
    /// gs.tables, and the nav agent from the separate gs.navTables set.
    /// </summary>
    private static void KillZombie(GameState gs, ulong id){
      var t = gs.tables;

      t.transformation.Delete(id);

      gs.navTables.navAgent.Delete(id);

      t.movementController.Delete(id);
      t.character.Delete(id);
      t.health.Delete(id);
      t.characterController.Delete(id);
      t.characterControllerDesc.Delete(id);
      t.jumpCooldown.Delete(id);
      t.characterSheet.Delete(id);
      t.characterState.Delete(id);

      t.bodyVelocity.Delete(id);
      t.zombie.Delete(id);

      t.locator.Delete(id);
      t.qte.Delete(id);
      t.mannequin.Delete(id);
    }
  }

  public static class ZombieSpawn {
    /// <summary>
    /// The server's NPC step: the spawn logic queues a zombie, the spawn makes it.
    /// </summary>
    [ProcessorMaker(ProcessorName.UpdateNPC)]
    public static Action<GameState> MakeProcessorUpdateNPC(QueryExecutor queryExecutor){
      var spawnLogic = MakeProcessorSpawnLogic(queryExecutor);
      var spawnZombie = MakeProcessorSpawnZombie(queryExecutor);
      // Because spawnZombie runs second, a request queued by spawnLogic is built in this same call
      // rather than on the next one.
      return gamestate => { spawnLogic(gamestate); spawnZombie(gamestate); };
    }

    public static Action<GameState> MakeProcessorSpawnLogic(QueryExecutor queryExecutor){

      var zcsQuery = new Query()
        .Join<GameStateTables>()
        .Components(ts => ts.zombieCommanderState)
        .Prepare(queryExecutor);

      var zcdQuery = new Query()
        .Join<GameStateTables>()
        .Components(ts => ts.zombieCommanderDesc)
        .Prepare(queryExecutor);

      var zombieQuery = new Query()
        .Join<GameStateTables>()
        .Components(ts => ts.zombie)
        .Prepare(queryExecutor);

      var spawnPointQuery = new Query()
        .Join<GameStateTables>()
        .Components(ts => ts.zombieSpawnPoint)
        .Prepare(queryExecutor);

      var freeSpawnPointQuery = new Query()
        .Join<GameStateTables>()
        .Components(ts => ts.zombieSpawnPoint, c => !c.occupied)
        .Prepare(queryExecutor);

      var avatarQuery = new Query()
        .Join<GameStateTables>()
        .Components(ts => ts.transformation, ts => ts.avatar)
        .Prepare(queryExecutor);

      var transformQuery = new Query()
        .Join<GameStateTables>()
        .Components(ts => ts.transformation)
        .Prepare(queryExecutor);

      return (GameState gamestate) => {   

        // If no commander state row exists, zcsId stays 0 and zcs keeps default values; if several
        // exist, the last one visited wins. The same holds for zcd.
        ulong zcsId = 0;
        var zcs = new ZombieComanderState();

        var zcd = new ZombieCommanderDesc();

        var zombieCount = 0;

        zcsQuery.Exec(gamestate, gamestate.tables, 
          (GameState gs, ulong id, ref ZombieComanderState cs)=>{
            zcsId = id;
            zcs = cs;
          }
        );

        zcdQuery.Exec(gamestate, gamestate.tables, 
          (GameState gs, ulong id, ref ZombieCommanderDesc cd) => {
            zcd = cd;
          }
        );

        zombieQuery.Exec(gamestate, gamestate.tables,
          (GameState gs, ulong zombieId, ref Zombie zombie) => {
            zombieCount++;
          }
        );

        // Without a commander desc row, maxZombieAmount stays at zero, so zombieCount >= 0 holds
        // and nothing spawns. Otherwise a spawn needs spawnTime reached and fewer zombies than the
        // maximum; for example, 4 zombies against a maximum of 5 passes.
        if(zcs.spawnTime > gamestate.Time || zombieCount >= zcd.maxZombieAmount) {
          return;
        }

        var sp = new ZombieSpawnPoint();
        var sqdist = 0f;
        var freeSpawnPointCount = 0;

        // Recomputes every point's occupied flag on each pass by testing it against all
        // transformations, zombies and avatars alike, so it does points times transformations
        // checks.
        spawnPointQuery.Exec(gamestate, gamestate.tables, 
          (GameState gs, ulong spawnId, ref ZombieSpawnPoint spawn) => {
            var tmpPos = spawn.position;
            var occupied = false;

            transformQuery.Exec(gamestate, gamestate.tables, 
              (GameState gs2, ulong trId, ref Transformation tr) => {
                // A squared distance under 3 means closer than about 1.73 units: an entity 1.5
                // away gives 2.25 and occupies the point, while one 2 away gives 4 and does not.
                occupied |= Vector3.DistanceSquared(tmpPos, tr.position) < 3;
              }
            );

            // Stored on the spawn point row through the ref; freeSpawnPointQuery filters on this
            // flag.
            spawn.occupied = occupied;
            if(!occupied){
              freeSpawnPointCount++;
            }
          }
        );

        // With avatars present, the free point whose nearest avatar is farthest wins; for points
        // whose nearest avatars lie at squared distances 10 and 40, the second is chosen. A free
        // point is at least squared distance 3 from each avatar's transformation, so its minDist
        // beats the starting sqdist of 0 and sp is always set.
        if(!gamestate.tables.avatar.Empty()){
          if(freeSpawnPointCount == 0) {
            return;
          }

          freeSpawnPointQuery.Exec(gamestate, gamestate.tables,
            (GameState gs, ulong spawnId, ref ZombieSpawnPoint spawn) => {
              var minDist = float.MaxValue;
              var tmpPos = spawn.position;

              avatarQuery.Exec(gamestate, gamestate.tables, 
                (GameState gs2, ulong avatarId, ref Transformation tr, ref Avatar avatar) => {
                  var d = Vector3.DistanceSquared(tr.position, tmpPos);
                  minDist=Math.Min(d, minDist);
                }
              );

              // Keeps the free point whose nearest avatar is farthest so far.
              if(minDist > sqdist){
                sqdist = minDist;
                sp = spawn;
              }
            }
          );

        }else{
          if(freeSpawnPointCount == 0) {
            return;
          }

          // Without avatars the choice is random among free points; freeSpawnPointCount was
          // checked just above to be nonzero.
          var randomPoint = gamestate.NextRandomInt(freeSpawnPointCount);

          freeSpawnPointQuery.Exec(
            gamestate,
            gamestate.tables,
            (GameState gs, ulong spawnId, ref ZombieSpawnPoint spawn) => {
              // The post-decrement counts down across free points in query order, so a randomPoint
              // of 2 selects the third point visited.
              if(randomPoint-- == 0){
                sp = spawn;
              }
            }
          );
        }


        // The timeout is restarted once a free point has been chosen.
        zcs.spawnTime = gamestate.Time + zcd.minSpawTimeout.ToTicks();
        // Storing the new spawnTime under the row's ID holds back the next spawn until
        // minSpawTimeout has passed.
        gamestate.tables.zombieCommanderState.AddReplace(zcsId, zcs);
        
        // Descriptor rows with ID 1 are created once, on the first spawn, and every queued zombie
        // refers to them through desc, movDesc, locatorDesc and qteDesc set to 1.
        if(!gamestate.tables.zombieDesc.Exists(1)){
          var desc = new ZombieDesc {
            height = 1.8f,
            walkSpeed = 0.7f,
            chargeSpeed = 5f,
            maxHp = 100,
            waypointRadius = 20f,

            idleTime = 3,
            spawnTime = 7,
            eatTime = 7,

            maxFollowPath = 40, 
          };
          gamestate.tables.zombieDesc.Add(1, desc);
        }

        if(!gamestate.tables.movementControllerDesc.Exists(1)){
          var mov = new MovementControllerDesc {
            bigAngle = 45,
            rotationalSpeed = 135,
          };
          gamestate.tables.movementControllerDesc.Add(1, mov);
        }
        
        if(!gamestate.tables.locatorDesc.Exists(1)){
          var locatorDesc = new LocatorDesc {
            scanRange = 45,
            followRange = 30,
            visibleRange = 18,
            visibleAngle = 150,
            visibleHeightDiff = 2.5f,
            followInterval = 0.4f,
            scanInterval = 1f,
          };
          gamestate.tables.locatorDesc.Add(1, locatorDesc);
        }
        
        if(!gamestate.tables.qteDesc.Exists(1)){
          
          var qteDesc = new QteDesc {
            qteTime = 2,
            qteDistance = 0.838f,
            attackAngle = 75f,
            attackRange = 1.5f,
            attackHeightDiff = 0.8f, 
          };
          gamestate.tables.qteDesc.Add(1, qteDesc); 
        }

        // The request's ID comes from gameEntity, and MakeProcessorSpawnZombie later uses that
        // same ID for every component of the new zombie; direction is the forward vector of the
        // spawn point's rotation.
        gamestate.tables.spawnZombie.Add(
          gamestate.tables.gameEntity.Next(),
          new SpawnZombie {
            position = sp.position,
            direction = sp.rotation.Forward(),
            spawnType = sp.type,

            desc = 1,
            movDesc = 1,
            locatorDesc = 1,
            qteDesc = 1
          }
        );        
      };
    }

    public static Action<GameState> MakeProcessorSpawnZombie(QueryExecutor queryExecutor){

      // Joins each request to its ZombieDesc via desc; a request whose desc has no ZombieDesc row
      // is not visited, so it is neither built nor deleted.
      var spawnQuery = new Query()
        .Join<GameStateTables>()
        .Components(ts => ts.spawnZombie)

        .Join<GameStateTables>(ts => ts.spawnZombie, (SpawnZombie c) => c.desc)
        .Components(ts => ts.zombieDesc)

        .Prepare(queryExecutor);

      return (GameState gamestate) => {
        var tables = gamestate.tables;

        // Requests are removed through a deferred deleter tied to spawnZombie instead of a direct
        // Delete while that same table is being iterated.
        var deleter = tables.GetDeferredDeleter(tables.spawnZombie);

        spawnQuery.Exec(
          gamestate, 
          tables, 
          tables,
          (GameState gs, ulong spawnId, ref SpawnZombie spawn, ulong descId, ref ZombieDesc desc) => {

            // The first nav destination is three times the spawn direction ahead: position (0,0,0)
            // with direction (1,0,0) gives (3,0,0).
            var targetPoint = spawn.position + spawn.direction * 3;

            gs.tables.transformation.Add(
              spawnId,
              new Transformation{
                position = spawn.position,
                rotation = Quaternion.Identity
              }
            );

            gs.navTables.navAgent.Add(
              spawnId, 
              new NavAgent{
                position = spawn.position,
                destination = targetPoint,
                maxSpeed = desc.walkSpeed
              }
            );

            // This rotation seeds both the movement controller and the character controller's
            // lookRotation, while Transformation starts at identity.
            var rotation = Quaternion.LookRotationZeroY(spawn.direction);
            gs.tables.movementController.Add(
              spawnId,
              new MovementController{
                desc = spawn.movDesc,
                suspend = true,

                rotationFrom = rotation,
                rotationTo = rotation,
              }
            );

            gs.tables.character.Add(spawnId, new Character());

            gs.tables.health.Add(
              spawnId,
              new Health {
                hp = desc.maxHp,
                maxHp = desc.maxHp,
              }
            );

            // Takes the first physics character controller desc; every zombie refers to it through
            // characterControllerDesc.controller.
            var charcon = gs.phyDescTables.characterController.First();

            gs.tables.characterController.Add(
              spawnId, 
              new CharacterController {
                lookRotation = rotation,
                speedLimitForward = desc.walkSpeed,
                fixedSpeed = true,
              }
            );

            gs.tables.characterControllerDesc.Add(
              spawnId,
              new Common.Game.CharacterControllerDesc{
                controller = charcon,
              }
            );

            gs.tables.bodyVelocity.Add(
              spawnId,
              new BodyVelocity{
                linearVelocity = Vector3.Zero,
              }
            );

            gs.tables.characterState.Add(
              spawnId,
              new CharacterState{
                body = CharacterState.Body.Stand,
                move = CharacterState.Move.Walk,
                aim = CharacterState.Aim.Hip,
                ground = CharacterState.Ground.on,
                whyInAir = CharacterState.AirReason.fall,
              }
            );

            gs.tables.jumpCooldown.Add(spawnId, new JumpCooldown{
              power = 1f
            });
            
            var mannequinDesc = gs.phyDescTables.mannequinDesc.First(
              a => a.type == MannequinType.HumanoidStand
            );

            tables.mannequin.Add(spawnId, new Mannequin{
              mannequinDesc = mannequinDesc
            });

            // The zombie starts in the Spawn state, stamped with the current time, alongside a
            // movement controller created with suspend set.
            gs.tables.zombie.Add(spawnId, new Zombie{
              desc = descId,
              state = Zombie.State.Spawn,
              time = gs.Time,
              spawnType = spawn.spawnType
            });

            gs.tables.locator.Add(spawnId, new Locator{
              desc = spawn.locatorDesc,
              mode = Locator.Mode.Scan
            });

            gs.tables.qte.Add(spawnId, new Qte{
              desc = spawn.qteDesc
            });

            // Removing the request keeps it from being built again on the next call.
            deleter.Delete(spawnId);
          }
        );
      };  
    }
  }
}
