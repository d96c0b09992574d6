using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.IO;
using System.Text;
using System.Threading;

using Common.Debug;

using BEPUutilities;
using BEPUphysics;
using BEPUphysics.BroadPhaseEntries;
using BEPUphysics.BroadPhaseEntries.MobileCollidables;
using BEPUphysics.CollisionShapes;
using BEPUphysics.Entities.Prefabs;
using BEPUphysics.CollisionShapes.ConvexShapes;


using ES;
using Common.Game;
using AutoServer;

using BEPUphysics.Materials;

using TBody = BEPUphysics.Entities.Entity;
using ULTimer = System.Timers.Timer;
using Common.Game.Physics;




namespace Common.Game.Physics
{
#if AUTOSERVER
    public class PhyBepuScene
    {
        readonly PhyBepuBackend backend;
        private BEPUphysics.Space space;
        private BEPUphysics.Space shootSpace;

        private List<Collidable> levelStaticCollidables;
        private List<Collidable> shootSpaceStaticCollidables;

        private ulong localController;
        public System.Action<GameState> setControllers;
        public System.Action<GameState, PhyDescTables, DebugTables, System.Func<int, GameStateTables>> processRaycastQuery;
        private System.Action<GameStateTables, PhyDescTables, Ray, HitBoxTestResult> hitBoxTest;
        private System.Action<GameStateTables, PhyDescTables, Ray, HitBoxTestResult> multipleHitBoxTest;
        public ILogger logger;
        public class PhyBackendTables : TableSet<PhyBackendTables>
        {
            [DontPack] public Table<PhysicsCharacterController> characterController;
            [DontPack] public Table<PhysicsBody> physicsBody;
        }
        readonly PhyBackendTables tables = new PhyBackendTables();
        private PhyScene phyScene;
        public System.Action<string> BeginProf;
        public System.Action EndProf;

        public PhyBepuScene(PhyBepuBackend backend, PhyBepuDesc[] phyDesc)
        {

            this.backend = backend;


            space = new BEPUphysics.Space();
            space.ForceUpdater.Gravity = new BEPUutilities.Vector3(0, -9.81f, 0);
            phyScene = new PhyScene();
            phyScene.Add(phyDesc);

            levelStaticCollidables = PhyBepu.GenerateBepuCollidables(phyDesc);

            StaticGroup environment = new StaticGroup(levelStaticCollidables);

            space.Add(environment);
            space.Update();
            shootSpace = space;

        }

        public void CreateShootSpace(PhyBepuDesc[] phyDesc, PhyDescTables phyDescTables, QueryExecutor queryExecutor)
        {

            StaticGroup staticGroup = null;

            var query = new Query().Join<PhyDescTables>().Components<Label, RigidBody>(ts => ts.label, c => c.text == "walls", ts => ts.rigidBody)
                .Join<PhyDescTables>(ts => ts.rigidBody, c => c.shape)
                .Components<Shape>(ts => ts.shape)
                .Join<PhyDescTables>(ts => ts.shape, c => c.material)
                .Components<Material>(ts => ts.material)
                .Prepare(queryExecutor);
            shootSpaceStaticCollidables = PhyBepu.GenerateBepuCollidables(phyDesc);
            staticGroup = new StaticGroup(shootSpaceStaticCollidables);
            query.Exec(null, phyDescTables, phyDescTables, phyDescTables,
            (GameState unused, ulong bodyId, ref Label label, ref RigidBody rigidBody, ulong shapeId, ref Shape shape, ulong materialId, ref Material material)
            =>
            {
                var mat = new BEPUphysics.Materials.Material(material.staticFriction, material.dynamicFriction, material.bounciness);
                staticGroup.Material = mat;
            }
            );

            shootSpace = new BEPUphysics.Space();
            shootSpace.ForceUpdater.Gravity = space.ForceUpdater.Gravity;
            shootSpace.Add(staticGroup);

        }

        public void Release()
        {
            levelStaticCollidables = null;
        }


        private string GetShapeString(BEPUphysics.CollisionShapes.CollisionShape shape)
        {
            var str = new System.Text.StringBuilder();
            str.Append("\tshape:{");
            string t = shape.GetType().ToString();
            str.AppendFormat("type:'{0}',", t.Substring(t.LastIndexOf('.') + 1));

            if (shape.GetType() == typeof(BEPUphysics.CollisionShapes.ConvexShapes.BoxShape))
            {
                var box = (BEPUphysics.CollisionShapes.ConvexShapes.BoxShape)shape;
                str.AppendFormat("box:{{w:{0},h:{1},l:{2}}},", box.Width, box.Height, box.Length);
            }
            else if (shape.GetType() == typeof(BEPUphysics.CollisionShapes.ConvexShapes.SphereShape))
            {
                var sphere = (BEPUphysics.CollisionShapes.ConvexShapes.SphereShape)shape;
                str.AppendFormat("sphere:{{r:{0}}},", sphere.Radius);
            }
            else if (shape.GetType() == typeof(BEPUphysics.CollisionShapes.ConvexShapes.CylinderShape))
            {
                var cylinder = (BEPUphysics.CollisionShapes.ConvexShapes.CylinderShape)shape;
                str.AppendFormat("cylinder:{{r:{0},h:{1}}},", cylinder.Radius, cylinder.Height);
            }
            else if (shape.GetType() == typeof(BEPUphysics.CollisionShapes.ConvexShapes.CapsuleShape))
            {
                var capsule = (BEPUphysics.CollisionShapes.ConvexShapes.CapsuleShape)shape;
                str.AppendFormat("capsule:{{r:{0},h:{1}}},", capsule.Radius, capsule.Length);
            }
            else if (shape.GetType() == typeof(BEPUphysics.CollisionShapes.CompoundShape))
            {
                var comp = (BEPUphysics.CollisionShapes.CompoundShape)shape;
                str.Append("compound:[\n");
                foreach (var s in comp.Shapes)
                {
                    str.Append("\t{\n");
                    var box = (BEPUphysics.CollisionShapes.ConvexShapes.BoxShape)s.Shape;
                    str.AppendFormat("\t\tposition:[{0},{1},{2}],\n", s.LocalTransform.Position.X, s.LocalTransform.Position.Y, s.LocalTransform.Position.Z);
                    str.AppendFormat("\t\torientation:[{0},{1},{2},{3}],\n", s.LocalTransform.Orientation.X, s.LocalTransform.Orientation.Y, s.LocalTransform.Orientation.Z, s.LocalTransform.Orientation.W);
                    str.AppendFormat("\t\tbox:{{w:{0},h:{1},l:{2}}},\n", box.Width, box.Height, box.Length);
                    str.Append("\t},\n");
                }
                str.Append("],");
            }
            
            str.Append("},\n");

            return str.ToString();
        }

        private string GetAffineTransformString(BEPUutilities.AffineTransform transform)
        {
            var str = new System.Text.StringBuilder();
            str.Append("\tmatrix:[");

            var o = transform.LinearTransform;
            BEPUutilities.Matrix newMat;
            Matrix3x3.ToMatrix4X4(ref o, out newMat);
            str.AppendFormat("{0},", newMat.M11);
            str.AppendFormat("{0},", newMat.M12);
            str.AppendFormat("{0},", newMat.M13);
            str.AppendFormat("{0},", newMat.M14);
            str.AppendFormat("{0},", newMat.M21);
            str.AppendFormat("{0},", newMat.M22);
            str.AppendFormat("{0},", newMat.M23);
            str.AppendFormat("{0},", newMat.M24);
            str.AppendFormat("{0},", newMat.M31);
            str.AppendFormat("{0},", newMat.M32);
            str.AppendFormat("{0},", newMat.M33);
            str.AppendFormat("{0},", newMat.M34);

            str.AppendFormat("{0},", transform.Translation.X);
            str.AppendFormat("{0},", transform.Translation.Y);
            str.AppendFormat("{0},", transform.Translation.Z);
            str.AppendFormat("{0},", newMat.M44);
            str.Append("\t],\n");

            return str.ToString();
        }
        private string GetStaticCollidablesString(List<Collidable> staticCollidables)
        {
            var str = new System.Text.StringBuilder();
            str.Append("[\n");
            foreach (var s in staticCollidables)
            {
                if (s is ConvexCollidable)
                {
                    var col = s as ConvexCollidable;
                    str.Append("{\n");
                    str.AppendFormat("\tposition:[{0},{1},{2}],\n", col.WorldTransform.Position.X, col.WorldTransform.Position.Y, col.WorldTransform.Position.Z);
                    str.AppendFormat("\torientation:[{0},{1},{2},{3}],\n", col.WorldTransform.Orientation.X, col.WorldTransform.Orientation.Y, col.WorldTransform.Orientation.Z, col.WorldTransform.Orientation.W);
                    var shape = s.Shape;

                    str.Append(GetShapeString(shape));
                    str.Append("},\n");
                }
                else if (s is StaticMesh)
                {
                    var col = s as StaticMesh;
                    str.Append("{\n");

                    str.Append(GetAffineTransformString(col.WorldTransform));

                    var shape = s.Shape;
                    str.Append("\tshape:{");
                    string t = shape.GetType().ToString();
                    str.AppendFormat("type:'{0}',", t.Substring(t.LastIndexOf('.') + 1));

                    str.Append("\tvertices:[");
                    var staticShape = shape as StaticMeshShape;
                    foreach (var v in staticShape.TriangleMeshData.Vertices)
                    {
                        str.AppendFormat("[{0}, {1}, {2}],", v.X, v.Y, v.Z);
                    }
                    str.Append("\t],\n");

                    str.Append("\tindices:[");
                    foreach (var i in staticShape.TriangleMeshData.Indices)
                    {
                        str.AppendFormat("{0},", i);
                    }
                    str.Append("\t],\n");
                    str.Append("},\n");
                    str.Append("},\n");
                }
                else if (s is Terrain)
                {
                    var col = s as Terrain;
                    str.Append("{\n");

                    str.Append(GetAffineTransformString(col.WorldTransform));

                    var shape = col.Shape;
                    str.Append("\tshape:{");
                    string t = shape.GetType().ToString();
                    var heights = shape.Heights;
                    str.AppendFormat("type:'{0}',", t.Substring(t.LastIndexOf('.') + 1));
                    str.AppendFormat("width:'{0}',", heights.GetLength(0));
                    str.AppendFormat("height:'{0}',", heights.GetLength(1));
                    str.Append("\theights:[");
                    for (int x = 0; x < heights.GetLength(0); x++)
                    {
                        for (int y = 0; y < heights.GetLength(1); y++)
                        {
                            str.AppendFormat("{0},", heights[x, y]);
                        }
                    }
                    str.Append("],\n");
                    str.Append("},\n");
                    str.Append("},\n");
                }
            }
            str.Append("]\n");

            return str.ToString();
        }

        public void RegisterWWW(Server www, Editor editor)
        {
            www.AddHandler("/physics/state_static/", (string request) =>
            {
                return GetStaticCollidablesString(levelStaticCollidables);
            });

            www.AddHandler("/physics/shoot_static/", (string request) =>
            {
                return GetStaticCollidablesString(shootSpaceStaticCollidables);
            });

            www.AddHandler("/physics/state/", (string request) =>
            {
                var str = new System.Text.StringBuilder();
                str.Append("[\n");
                foreach (var e in shootSpace.Entities)
                {
                    Vector3 pos = e.Position + ((EntityCollidable)e.CollisionInformation).LocalPosition;
                    str.Append("{\n");
                    str.AppendFormat("\tinstance:{0},\n", e.InstanceId);
                    str.AppendFormat("\tposition:[{0},{1},{2}],\n", pos.X, pos.Y, pos.Z);
                    str.AppendFormat("\torientation:[{0},{1},{2},{3}],\n", e.Orientation.X, e.Orientation.Y, e.Orientation.Z, e.Orientation.W);
                    str.AppendFormat("\tlinear:[{0},{1},{2}],\n", e.LinearVelocity.X, e.LinearVelocity.Y, e.LinearVelocity.Z);
                    str.AppendFormat("\tangular:[{0},{1},{2}],\n", e.AngularVelocity.X, e.AngularVelocity.Y, e.AngularVelocity.Z);
                    var shape = e.CollisionInformation.Shape;

                    str.Append(GetShapeString(shape));
                    str.Append("},\n");
                }
                foreach (var c in shootSpace.phyCharacterControllers)
                {
                    Vector3 pos = c.Position + c.CollisionInformation.LocalPosition;
                    str.Append("{\n");
                    str.AppendFormat("\tinstance:{0},\n", c.InstanceId);
                    str.AppendFormat("\tposition:[{0},{1},{2}],\n", pos.X, pos.Y, pos.Z);
                    str.AppendFormat("\torientation:[{0},{1},{2},{3}],\n", c.Orientation.X, c.Orientation.Y, c.Orientation.Z, c.Orientation.W);
                    str.AppendFormat("\tlinear:[{0},{1},{2}],\n", c.LinearVelocity.X, c.LinearVelocity.Y, c.LinearVelocity.Z);
                    str.AppendFormat("\tangular:[{0},{1},{2}],\n", c.AngularVelocity.X, c.AngularVelocity.Y, c.AngularVelocity.Z);
                    var shape = c.CollisionInformation.Shape;

                    str.Append(GetShapeString(shape));
                    str.Append("},\n");
                }

                str.Append("]\n");
                return str.ToString();
            });
        }

        public bool IsVisible(ulong fromId, ulong toId, float maxDistance)
        {
            if((!tables.characterController.Exists(fromId)) || (!tables.characterController.Exists(toId)))
                return false;
            var ctrlFrom = tables.characterController.GetCopy(fromId);
            var ctrlTo = tables.characterController.GetCopy(toId);
            var startPos = ctrlFrom.ctrl.Position;
            startPos.Y = startPos.Y + (ctrlFrom.ctrl.Height - 0.15f);
            var endPos = ctrlTo.ctrl.Position;
            endPos.Y = endPos.Y + (ctrlTo.ctrl.Height - 0.15f);
            var direction = endPos - startPos;
            direction.Normalize();

            Ray ray = new Ray(startPos, direction);
            float distance;

            if (!RayCast(ray, ctrlTo.ctrl.BodyPosition, ctrlTo.ctrl.LookRotation, ctrlTo.ctrl.size * 3, Vector3.Zero, out distance))
                return false;

            BEPUphysics.RayCastResult result;
            if (!space.RayCast(ray, maxDistance, out result))
                return true;

            return (distance < result.HitData.T);
        }

        public void GeneratePhysicsProcessors(QueryExecutor queryExecutor)
        {
            setControllers = MakeProcessorSetControllers(queryExecutor);
            hitBoxTest = MakeProcessorHitBoxTest(queryExecutor);
            multipleHitBoxTest = MakeProcessorMultipleHitBoxTest(queryExecutor);
            processRaycastQuery = MakeProcessorRaycastQuery(queryExecutor);
        }

        /// <summary>
        /// The state tables of an earlier tick, for a shot observed at that tick; the scene keeps no
        /// history, the match that runs it hands its own (null: only shots observed at the current
        /// tick are tested).
        /// </summary>
        public Func<int, GameStateTables> stateHistory = tick => null;

        [ProcessorMaker(ProcessorName.ShotRaycasts)]
        public Action<GameState> MakeProcessorShotRaycasts(QueryExecutor queryExecutor)
        {
            var debug = new DebugTables();
            return gamestate =>
            {
                debug.Clear();
                processRaycastQuery(gamestate, gamestate.phyDescTables, debug, stateHistory);
            };
        }

        [ProcessorMaker(ProcessorName.UpdateCharacterControllers)]
        public Action<GameState> MakeProcessorUpdateCharacterControllers(QueryExecutor queryExecutor)
        {
            var queryAdd = new Query()
            .Join<CompareTables>().Components<CompareComponent>(ts => ts.added)
            .Join<GameStateTables>().Components<Transformation, CharacterController, Common.Game.CharacterControllerDesc>(ts => ts.transformation, ts => ts.characterController, ts => ts.characterControllerDesc)
            .Join<PhyDescTables>(ts => ts.characterControllerDesc, c => c.controller)
            .Components<CharacterControllerDesc>(ts => ts.characterController)
            .Prepare(queryExecutor);

            var queryDel = new Query()
            .Join<CompareTables>().Components<CompareComponent>(ts => ts.deleted)
            .Join<PhyBackendTables>().Components<PhysicsCharacterController>(ts => ts.characterController)
            .Prepare(queryExecutor);

            var queryCtrl = new Query().Join<PhyBackendTables>().Components<PhysicsCharacterController>(ts => ts.characterController)
            .Join<GameStateTables>().Components<CharacterState, JumpCooldown, CharacterController, Common.Game.CharacterControllerDesc>(ts => ts.characterState, ts => ts.jumpCooldown, ts => ts.characterController, ts => ts.characterControllerDesc)
            .Join<PhyDescTables>(ts => ts.characterControllerDesc, c => c.controller)
            .Components<CharacterControllerDesc>(ts => ts.characterController)
            .Prepare(queryExecutor);

            var queryCtrlLocal = new Query().Join<IdTables>().Components<EmptyIdComponent>(ts => ts.ids)
                .Join<PhyBackendTables>().Components<PhysicsCharacterController>(ts => ts.characterController)
                .Join<GameStateTables>().Components<CharacterState, JumpCooldown, CharacterController, Common.Game.CharacterControllerDesc>(ts => ts.characterState, ts => ts.jumpCooldown, ts => ts.characterController, ts => ts.characterControllerDesc)
                .Join<PhyDescTables>(ts => ts.characterControllerDesc, c => c.controller)
                .Components<CharacterControllerDesc>(ts => ts.characterController)
                .Prepare(queryExecutor);

            var tmpIdList = new IdTables();

            return (GameState gs) =>
            {
                gs.comparer.Compare<PhysicsCharacterController, CharacterController>(tables.characterController, gs.tables.characterController, false);

                if (!gs.comparer.tables.added.Empty())
                {
                    queryAdd.Exec(gs, gs.comparer.tables, gs.tables, backend.boss.tables, (GameState unused1, ulong addId, ref CompareComponent add, ulong ccId, ref Transformation transform, ref CharacterController cc, ref Common.Game.CharacterControllerDesc ccDesc, ulong ccDescId, ref CharacterControllerDesc desc) =>
                    {

                        bool controlledLocally = localController == 0 || (ccId == localController);
                        PhyCharacterController phyCharacterController = new PhyCharacterController(
                        phyScene, transform.position, desc.standHeight, desc.radius, controlledLocally);

                        phyCharacterController.LookRotation = transform.rotation;
                        phyCharacterController.Gravity = desc.gravity;
                        phyCharacterController.Acceleration = desc.acceleration;
                        phyCharacterController.Friction = desc.friction;
                        phyCharacterController.StopSpeed = desc.stopSpeed;
                        phyCharacterController.StepSize = desc.stepSize;
                        phyCharacterController.JumpHeight = desc.jumpHeight;
                        phyCharacterController.SlopeFriction = desc.slopeFriction;
                        phyScene.AddCapsule(phyCharacterController.Body);
                        tables.characterController.Add(ccId, new PhysicsCharacterController { ctrl = phyCharacterController });
                    });
                }

                if (!gs.comparer.tables.deleted.Empty())
                {
                    var deleterCC = tables.GetDeferredDeleter(tables.characterController);

                    queryDel.Exec(gs, gs.comparer.tables, tables, (GameState unused1, ulong delId, ref CompareComponent del, ulong ccId, ref PhysicsCharacterController ctrl) =>
                    {

                        phyScene.RemoveCapsule(ctrl.ctrl.Body);
                        deleterCC.Delete(ccId);
                    });
                    tables.Commit();
                }

                if (localController != 0)
                {
                    tmpIdList.ids.Clear();
                    tmpIdList.ids.Add(localController);
                    queryCtrlLocal.Exec(gs, tmpIdList, tables, gs.tables, gs.phyDescTables,
                        (GameState _, ulong tmpId, ref EmptyIdComponent tmpIdComponent, ulong ctrlId, ref PhysicsCharacterController ctrl, ulong gsctrlId, ref CharacterState charState, ref JumpCooldown jumpCooldown, ref CharacterController gsCtrl, ref Common.Game.CharacterControllerDesc ccDesc, ulong ccDescId, ref CharacterControllerDesc charDesc) =>
                        {
                            UpdateController(gs, ctrlId, ref ctrl, ref charState, ref gsCtrl, ref jumpCooldown, ref charDesc);
                        }
                    );
                }
                else
                {
                    queryCtrl.Exec(gs, tables, gs.tables, gs.phyDescTables,
                        (GameState _, ulong ctrlId, ref PhysicsCharacterController ctrl, ulong gsctrlId, ref CharacterState charState, ref JumpCooldown jumpCooldown, ref CharacterController gsCtrl, ref Common.Game.CharacterControllerDesc ccDesc, ulong ccDescId, ref CharacterControllerDesc charDesc) =>
                        {
                            UpdateController(gs, ctrlId, ref ctrl, ref charState, ref gsCtrl, ref jumpCooldown, ref charDesc);
                        }
                    );
                }
            };
        }

        [ProcessorMaker(ProcessorName.UpdatePhysics)]
        public Action<GameState> MakeProcessorUpdatePhysics(QueryExecutor queryExecutor)
        {
            var queryAdd = new Query()
            .Join<CompareTables>().Components<CompareComponent>(ts => ts.added)
            .Join<GameStateTables>().Components<Transformation, BodyVelocity, Body>(ts => ts.transformation, ts => ts.bodyVelocity, ts => ts.body)
            .Join<PhyDescTables>(ts => ts.body, c => c.rigidBody)
            .Components<RigidBody>(ts => ts.rigidBody)
            .Join<PhyDescTables>(ts => ts.rigidBody, c => c.shape)
            .Components<Shape>(ts => ts.shape)
            .Join<PhyDescTables>(ts => ts.shape, c => c.material)
            .Components<Material>(ts => ts.material)
            .Prepare(queryExecutor);

            var queryDel = new Query()
            .Join<CompareTables>().Components<CompareComponent>(ts => ts.deleted)
            .Join<PhyBackendTables>().Components<PhysicsBody>(ts => ts.physicsBody)
            .Prepare(queryExecutor);

            var queryBody = new Query().Join<PhyBackendTables>().Components<PhysicsBody>(ts => ts.physicsBody)
            .Prepare(queryExecutor);

            var tmpIdList = new IdTables();

            #region MakeProcessorUpdatePhysics
            return (GameState gs) =>
            {
                gs.comparer.Compare<PhysicsBody, Body>(tables.physicsBody, gs.tables.body, false);

                if (!gs.comparer.tables.added.Empty())
                {
                    queryAdd.Exec(gs, gs.comparer.tables, gs.tables, gs.phyDescTables, gs.phyDescTables, gs.phyDescTables,
                        (GameState unused1, ulong addId, ref CompareComponent add, ulong bodyId, ref Transformation transform, ref BodyVelocity bodyVelocity, ref Body body, ulong rigidBodyId, ref RigidBody rigidBody, ulong shapeId, ref Shape shape, ulong materialId, ref Material material) =>
                        {
                            var mat = new BEPUphysics.Materials.Material(material.staticFriction, material.dynamicFriction, material.bounciness);
                            BEPUphysics.Entities.Entity entity = null;
                            if (gs.phyDescTables.sphere.Exists(shapeId))
                            {
                                var s = gs.phyDescTables.sphere.GetCopy(shapeId);
                                entity = new BEPUphysics.Entities.Prefabs.Sphere(transform.position, s.radius, rigidBody.mass);
                            }
                            else if (gs.phyDescTables.capsule.Exists(shapeId))
                            {
                                var c = gs.phyDescTables.capsule.GetCopy(shapeId);
                                entity = new BEPUphysics.Entities.Prefabs.Capsule(transform.position, c.halfHeight * 2, c.radius, rigidBody.mass);
                            }
                            else if (gs.phyDescTables.box.Exists(shapeId))
                            {
                                var b = gs.phyDescTables.box.GetCopy(shapeId);
                                entity = new BEPUphysics.Entities.Prefabs.Box(transform.position, b.hx * 2, b.hy * 2, b.hz * 2, rigidBody.mass);
                            }

                            entity.CollisionInformation.Tag = new object();

                            entity.Material = mat;

                            entity.LinearVelocity = bodyVelocity.linearVelocity;

                            entity.AngularDamping = rigidBody.angularDamping;
                            entity.LinearDamping = rigidBody.linearDamping;

                            tables.physicsBody.Add(bodyId, new PhysicsBody { body = entity });
                            shootSpace.Add(entity);
                        });
                }

                if (!gs.comparer.tables.deleted.Empty())
                {
                    var deleterCC = tables.GetDeferredDeleter(tables.physicsBody);

                    queryDel.Exec(gs, gs.comparer.tables, tables, (GameState unused1, ulong delId, ref CompareComponent del, ulong ctrlId, ref PhysicsBody sc) =>
                    {

                        shootSpace.Remove(sc.body);
                        deleterCC.Delete(delId);
                    }
                    );
                    tables.Commit();
                }


                shootSpace.Update(1f / 30f);
            };
            #endregion //MakeProcessorUpdatePhysics
        }

        private void UpdateController(GameState gs, ulong ctrlId, ref PhysicsCharacterController ctrl, ref CharacterState charState, ref CharacterController gsCtrl, ref JumpCooldown jumpCooldown, ref CharacterControllerDesc charDesc)
        {
            ctrl.ctrl.WishDirection = gsCtrl.wishDirection;
            ctrl.ctrl.LookRotation = gsCtrl.lookRotation;
            ctrl.ctrl.Jump = gsCtrl.jump;
            ctrl.ctrl.ForwardSpeed = gsCtrl.speedLimitForward;
            ctrl.ctrl.SideSpeed = gsCtrl.speedLimitSide;
            ctrl.ctrl.BackwardSpeed = gsCtrl.speedLimitBackward;
            ctrl.ctrl.FixedSpeed = gsCtrl.fixedSpeed;

            ctrl.ctrl.Enabled = (localController == 0 || (ctrlId == localController)) && (!gsCtrl.freeze);

            ctrl.ctrl.AirMaxSpeed = gsCtrl.maxAirSpeed;
            ctrl.ctrl.SpeedDamping = gsCtrl.shockSpeedDamping;
            float friction = charDesc.friction;
            if (charState.ground == CharacterState.Ground.just && charState.whyInAir == CharacterState.AirReason.jump)
            {
                friction *= gsCtrl.landingFrictionMutiplier;
            }
            ctrl.ctrl.Friction = friction;

            float height;

            if (charState.body == CharacterState.Body.Crouch)
            {
                height = charDesc.crouchHeight;
                Vector3 downDirection = Vector3.Up * (charDesc.standHeight - charDesc.crouchHeight);
                Vector3 bodyPosition = ctrl.ctrl.BodyPosition;
                gsCtrl.canStand = !ctrl.ctrl.ConvexCast(ref bodyPosition, ref downDirection);
            }
            else
            {
                height = charDesc.standHeight;
            }

            if ((ctrl.ctrl.Height > height) || gsCtrl.canStand)
            {
                ctrl.ctrl.Height = height;
            }

            ctrl.ctrl.JumpHeight = charDesc.jumpHeight;
            if (gsCtrl.jump)
            {
                ctrl.ctrl.JumpHeight = charDesc.jumpHeight * jumpCooldown.power;
                jumpCooldown.power = 0f;
            }

            ctrl.ctrl.Update(1f / 30f);
        }

        public void SetLocalController(ulong ctrl)
        {
            localController = ctrl;
        }


        [ProcessorMaker(ProcessorName.SyncControllers)]
        public Action<GameState> MakeProcessorSyncControllers(QueryExecutor queryExecutor)
        {

            var queryCharacterControllers = new Query().Join<PhyBackendTables>().Components<PhysicsCharacterController>(ts => ts.characterController)
                .Join<GameStateTables>().Components<CharacterController, CharacterState, Transformation, BodyVelocity>(ts => ts.characterController, ts => ts.characterState, ts => ts.transformation, ts => ts.bodyVelocity)
                .Prepare(queryExecutor);

            return (GameState gamestate) =>
            {
                queryCharacterControllers.Exec(gamestate, tables, gamestate.tables,
                    (GameState _, ulong ctrlId, ref PhysicsCharacterController ctrl, ulong gsCtrlId, ref CharacterController gsCtrl, ref CharacterState charState, ref Transformation transform, ref BodyVelocity velocity) =>
                    {
                        if (localController != 0 && localController != ctrlId)
                        // sync only the local controller
                        {
                            return;
                        }

                        transform.position = ctrl.ctrl.Position;
                        transform.rotation = ctrl.ctrl.LookRotation;
                        transform.rotationAngle = transform.rotation.ToEuler().Y;
                        velocity.linearVelocity = ctrl.ctrl.velocity;
                        gsCtrl.wishDirection = ctrl.ctrl.WishDirection;
                        gsCtrl.lookRotation = ctrl.ctrl.LookRotation;
                        gsCtrl.isOnGround = ctrl.ctrl.IsOnGround;
                        gsCtrl.stepOffset = ctrl.ctrl.StepOffset;
                        gsCtrl.fallSpeed = ctrl.ctrl.FallSpeed;
                        gsCtrl.position = ctrl.ctrl.Position;
                        gsCtrl.velocity = ctrl.ctrl.velocity;


                        switch (charState.ground)
                        {
                            case CharacterState.Ground.on:
                                if (!gsCtrl.isOnGround)
                                {
                                    charState.ground = CharacterState.Ground.off;
                                    charState.whyInAir = ctrl.ctrl.Jump ? CharacterState.AirReason.jump : CharacterState.AirReason.fall;
                                }
                                break;
                            case CharacterState.Ground.off:
                                if (gsCtrl.isOnGround)
                                {
                                    charState.ground = CharacterState.Ground.just;
                                }
                                break;
                            case CharacterState.Ground.just:
                                charState.ground = CharacterState.Ground.on;
                                charState.whyInAir = CharacterState.AirReason.none;
                                break;
                        }
                    }
                    );
            };
        }

        [ProcessorMaker(ProcessorName.SyncPhysics)]
        public Action<GameState> MakeProcessorSyncPhysics(QueryExecutor queryExecutor)
        {
            var querySphereControllers = new Query().Join<PhyBackendTables>().Components<PhysicsBody>(ts => ts.physicsBody)
                .Join<GameStateTables>().Components<Body, Transformation, BodyVelocity>(ts => ts.body, ts => ts.transformation, ts => ts.bodyVelocity)
                .Prepare(queryExecutor);

            return (GameState gamestate) =>
            {
                querySphereControllers.Exec(gamestate, tables, gamestate.tables,
                                           (GameState gs, ulong bodyId, ref PhysicsBody body, ulong gsBodyId, ref Body gsBody, ref Transformation transform, ref BodyVelocity velocity) =>
                                           {
                                               transform.position = body.body.Position;
                                               transform.rotation = Quaternion.Identity;
                                               velocity.linearVelocity = body.body.LinearVelocity;
                                           }
                                           );
            };
        }

        [ProcessorMaker(ProcessorName.SetControllers)]
        public Action<GameState> MakeProcessorSetControllers(QueryExecutor queryExecutor)
        {
            if (setControllers != null)
            {
                return setControllers;
            }

            var queryCharacterAdd = new Query()
            .Join<CompareTables>().Components<CompareComponent>(ts => ts.added)
            .Join<GameStateTables>().Components<Transformation, CharacterController, Common.Game.CharacterControllerDesc>(ts => ts.transformation, ts => ts.characterController, ts => ts.characterControllerDesc)
            .Join<PhyDescTables>(ts => ts.characterControllerDesc, c => c.controller)
            .Components<CharacterControllerDesc>(ts => ts.characterController)
            .Prepare(queryExecutor);

            var queryCharacterDel = new Query()
            .Join<CompareTables>().Components<CompareComponent>(ts => ts.deleted)
            .Join<PhyBackendTables>().Components<PhysicsCharacterController>(ts => ts.characterController)
            .Prepare(queryExecutor);

            var queryCharacterCtrl = new Query().Join<PhyBackendTables>().Components<PhysicsCharacterController>(ts => ts.characterController)
            .Join<GameStateTables>().Components<CharacterController, Transformation>(ts => ts.characterController, ts => ts.transformation)
            .Prepare(queryExecutor);

            setControllers = (GameState gamestate) =>
            {

                gamestate.comparer.Compare<PhysicsCharacterController, CharacterController>(tables.characterController, gamestate.tables.characterController, false);

                if (!gamestate.comparer.tables.added.Empty())
                {
                    queryCharacterAdd.Exec(gamestate, gamestate.comparer.tables, gamestate.tables, backend.boss.tables, (GameState unused1, ulong addId, ref CompareComponent add, ulong ccId, ref Transformation transform, ref CharacterController cc, ref Common.Game.CharacterControllerDesc ccDesc, ulong ccDescId, ref CharacterControllerDesc desc) =>
                    {

                        bool controlledLocally = localController == 0 || (ccId == localController);
                        PhyCharacterController phyCharacterController = new PhyCharacterController(
                        phyScene, transform.position, desc.standHeight, desc.radius, controlledLocally);
                        phyCharacterController.Acceleration = desc.acceleration;
                        phyCharacterController.Gravity = desc.gravity;
                        phyCharacterController.Friction = desc.friction;
                        phyCharacterController.StopSpeed = desc.stopSpeed;
                        phyCharacterController.StepSize = desc.stepSize;
                        phyCharacterController.JumpHeight = desc.jumpHeight;
                        phyCharacterController.SlopeFriction = desc.slopeFriction;


                        phyScene.AddCapsule(phyCharacterController.Body);
                        tables.characterController.Add(ccId, new PhysicsCharacterController { ctrl = phyCharacterController });
                    });
                }

                if (!gamestate.comparer.tables.deleted.Empty())
                {
                    var deleterCC = tables.GetDeferredDeleter(tables.characterController);

                    queryCharacterDel.Exec(gamestate, gamestate.comparer.tables, tables, (GameState unused1, ulong delId, ref CompareComponent del, ulong ccId, ref PhysicsCharacterController ctrl) =>
                    {
                        phyScene.RemoveCapsule(ctrl.ctrl.Body);
                        deleterCC.Delete(ccId);
                    }
                    );
                    tables.Commit();
                }

                queryCharacterCtrl.Exec(gamestate, tables, gamestate.tables,
                    (GameState _, ulong ctrlId, ref PhysicsCharacterController ctrl, ulong gsCtrlId, ref CharacterController gsCtrl, ref Transformation transformation) =>
                    {
                        if (localController == ctrlId)
                        // controlled locally
                        {
                            ctrl.ctrl.Position = gsCtrl.position;
                            ctrl.ctrl.velocity = gsCtrl.velocity;
                        }
                        else
                        // controlled on other client
                        {
                            ctrl.ctrl.Position = transformation.position;
                        }

                        ctrl.ctrl.IsOnGround = gsCtrl.isOnGround;
                        ctrl.ctrl.Enabled = (localController == 0 || (ctrlId == localController)) && (!gsCtrl.freeze);
                        if (!ctrl.ctrl.Enabled)
                        {
                            ctrl.ctrl.Update(1f / 30f);
                        }
                    }
                    );
            };
            return setControllers;
        }

        private static float CalculateWeaponDamage(float minDistance, float maxDistance, float damageOnMinDistance, float damageOnMaxDistance, float currentDistance)
        {
            if (currentDistance <= minDistance)
            {
                return damageOnMinDistance;
            }

            if (currentDistance >= maxDistance)
            {
                return damageOnMaxDistance;
            }

            var interpolationIndex = Utility.InverseLerp(minDistance, maxDistance, currentDistance);
            return Utility.Lerp(damageOnMinDistance, damageOnMaxDistance, interpolationIndex);
        }

        private System.Action<GameState, PhyDescTables, DebugTables, System.Func<int, GameStateTables>> MakeProcessorRaycastQuery(QueryExecutor queryExecutor)
        {
            var shotQuery = new Query().Join<GameStateTables>().Components<Shot>(ts => ts.shot)
                .Prepare(queryExecutor);

            return (gamestate, phyDescTables, debug, historySelector) =>
            {
                var now = gamestate.Time;
                shotQuery.Exec(gamestate, gamestate.tables, (GameState gs, ulong shotId, ref Shot shotRef) =>
                {
                    if (shotRef.mannequinAtGunPoint == 0) return;

                    Shot shot = shotRef;

                    HitBoxTestResult hitBoxTestResult = new HitBoxTestResult
                    {
                        victim = shot.mannequinAtGunPoint,
                        shooter = shot.shooter,
                        distance = 1000,
                        hitBoxType = shot.hitBoxType,
                        radius = new Vector3(shot.radius, shot.radius, shot.radius)
                    };

                    GameStateTables gsTables = shot.tick == now ? gs.tables : historySelector(shot.tick);
                    if (gsTables == null) return;

                    Ray ray = new Ray(shot.origin, shot.direction);

                    if (shot.mannequinAtGunPoint == 1)
                    {
                        hitBoxTestResult.victim = 0;
                        multipleHitBoxTest(gsTables, phyDescTables, ray, hitBoxTestResult);
                    }

                    else
                    {
                        hitBoxTest(gsTables, phyDescTables, ray, hitBoxTestResult);
                    }

                    if (shot.damageType == Damage.DamageType.Knife && hitBoxTestResult.distance > shot.maxDistance)
                    {
                        return;
                    }

                    if (hitBoxTestResult.victim == 0) return;

                    RayCastResult rayCastResult;
                    if (shootSpace.RayCast(ray, 1000f, out rayCastResult) && hitBoxTestResult.distance > rayCastResult.HitData.T)
                    {
                        return;
                    }
                    DebugTables.DebugViewCall(() =>
                    {
                        var debugEntity = debug.entity.Next();
                        debug.shot.Add(debugEntity, new ShotRay
                        {
                            time = now,
                            origin = shot.origin,
                            target = shot.origin + shot.direction * hitBoxTestResult.distance,
                        });

                        if (hitBoxTestResult.victim != 0)
                        {
                            var id = hitBoxTestResult.victim + hitBoxTestResult.hitBoxDesc + (ulong)shot.tick;
                            var avatarTransf = gsTables.transformation.GetCopy(hitBoxTestResult.victim);
                            debug.hitbox.AddReplace(id, new HitBox
                            {
                                time = now,
                                observeTime = shot.tick,
                                victim = hitBoxTestResult.victim,
                                hitBoxDesc = hitBoxTestResult.hitBoxDesc,
                            });
                        }
                    });

                    Avatar shooter = default(Avatar), victim = default(Avatar);
                    if (gs.tables.avatar.TryGetCopy(shot.shooter, ref shooter)
                        && gs.tables.avatar.TryGetCopy(hitBoxTestResult.victim, ref victim)
                        && shooter.team == victim.team)
                    {
                        return;
                    }

                    ulong damageId = (ulong)gs.tables.gameEntity.Next();
                    float absoluteDamage = shot.damageOnMaxDistance;
                    if (shot.damageType == Damage.DamageType.Shot)
                    {
                        absoluteDamage = CalculateWeaponDamage(shot.minDistance, shot.maxDistance, shot.damageOnMinDistance, shot.damageOnMaxDistance, hitBoxTestResult.distance);
                        switch (hitBoxTestResult.hitBoxType)
                        {
                            case HitBoxType.Arm:
                                absoluteDamage *= shot.armMultiplier;
                                break;
                            case HitBoxType.Body:
                                absoluteDamage *= shot.bodyMultiplier;
                                break;
                            case HitBoxType.Head:
                                absoluteDamage *= shot.headMultiplier;
                                break;
                            case HitBoxType.Leg:
                                absoluteDamage *= shot.legMultiplier;
                                break;
                            default:
                                break;
                        }
                    }


                    gs.tables.damage.Add(damageId, new Damage
                    {
                        attackerAvatar = shot.shooter,
                        attackerClient = shooter.client,
                        victimAvatar = hitBoxTestResult.victim,
                        itemId = shot.itemId,
                        absoluteDamage = (int)absoluteDamage,
                        relativeDamage = shot.percent,
                        armourPenetration = shot.armorPenetration,
                        hitBoxType = hitBoxTestResult.hitBoxType,
                        dmgType = shot.damageType,
                    });

                    // add hit indicator
                    gs.tables.hitIndicator.Add(damageId, new HitIndicator()
                    {
                        shooter = shot.shooter,
                        createdTime = now
                    });


                    if (gs.tables.avatar.Exists(hitBoxTestResult.victim))
                    {
                        // add marker
                        float markerTime = gs.tables.characterSheetParams.GetCopy(shot.shooter).markEnemyTime;
                        if (markerTime > 0.0f)
                        {
                            gs.tables.marker.AddReplace(hitBoxTestResult.victim, new Marker { endTime = gs.Time + markerTime.ToTicks() });
                        }

                        // add damage marker
                        gs.tables.damageMarker.Add(damageId, new DamageMarker
                        {
                            avatar = hitBoxTestResult.victim,
                            damagePosition = ray.Position,
                            createdTime = now
                        });

                        // add flinch
                        gs.tables.flinch.Add(damageId, new Flinch
                        {
                            victim = hitBoxTestResult.victim,
                            time = now,
                            direction = shot.direction,
                            damage = absoluteDamage
                        });

                        // add damage shock
                        gs.tables.damageShock.Add(damageId, new DamageShock
                        {
                            avatar = hitBoxTestResult.victim
                        });
                    }
                });
            };
        }

        private bool RayCast(Ray ray, Vector3 position, Quaternion rotation, Vector3 size, Vector3 radius, out float T)
        {
            // OBB -> AABB
            Quaternion invRotation = Quaternion.Conjugate(rotation);
            Vector3 invRayDirection = Quaternion.Transform(ray.Direction, invRotation);
            Vector3 invRayPosition = Quaternion.Transform(ray.Position - position, invRotation);
            Vector3 halfSize = size * 0.5f + radius;
            Vector3 min = -halfSize, max = halfSize;

            // Based on Amy Williams fast AABB testing
            Vector3 reciprocalDirection = new Vector3(
                1 / invRayDirection.X,
                1 / invRayDirection.Y,
                1 / invRayDirection.Z);

            Vector3 tNeg = (min - invRayPosition) * reciprocalDirection;
            Vector3 tPos = (max - invRayPosition) * reciprocalDirection;

            Vector3 min3 = Vector3.Min(tNeg, tPos);
            Vector3 max3 = Vector3.Max(tNeg, tPos);

            var minT = Math.Max(Math.Max(min3.X, min3.Y), min3.Z);
            var maxT = Math.Min(Math.Min(max3.X, max3.Y), max3.Z);

            T = minT;

            return minT < maxT;
        }

        public class HitBoxTestResult
        {
            public ulong shooter;
            public ulong victim;
            public HitBoxType hitBoxType;
            public float distance;
            public bool isShotGun;
            public Vector3 radius;
            public ulong hitBoxDesc;
        }

        /// <summary>
        /// Finds the distance of the victim to the Ray. RayStart is the attacker position.
        /// </summary>
        /// <param name="ray">the trajectory of the projectile.</param>
        private System.Action<GameStateTables, PhyDescTables, Ray, HitBoxTestResult> MakeProcessorHitBoxTest(QueryExecutor queryExecutor)
        {
            var queryHitBoxDesc = new Query()
            .Join<PhyDescTables>().Components<HitBoxDesc>(ts => ts.hitBoxDesc)
            .Prepare(queryExecutor);

            return (GameStateTables gsTables, PhyDescTables phyDescTables, Ray ray, HitBoxTestResult hitTestResult) =>
            {
                bool hit = false;

                Mannequin mannequin = default(Mannequin);
                Transformation transform = default(Transformation);

                if (gsTables.mannequin.TryGetCopy(hitTestResult.victim, ref mannequin) && gsTables.transformation.TryGetCopy(hitTestResult.victim, ref transform))
                {
                    // iterates on all the mannequin hitboxes
                    queryHitBoxDesc.Exec(null, phyDescTables, (GameState gs, ulong hitBoxDescId, ref HitBoxDesc hitBoxDesc) =>
                    {
                        if (hitBoxDesc.mannequinDesc == mannequin.mannequinDesc && hitBoxDesc.hitBoxType == hitTestResult.hitBoxType)
                        {
                            var position = transform.position + Quaternion.Transform(hitBoxDesc.position, transform.rotation);
                            var rotation = transform.rotation * hitBoxDesc.rotation;
                            float distance;

                            if (RayCast(ray, position, rotation, hitBoxDesc.size * 3f, hitTestResult.radius, out distance) && (distance > -hitTestResult.radius.X))
                            {
                                hitTestResult.distance = distance;
                                hitTestResult.hitBoxDesc = hitBoxDescId;
                                hit = true;
                            }
                        }
                    }
                    );
                }

                if (!hit)
                {
                    hitTestResult.victim = 0;
                }
            };
        }

        private System.Action<GameStateTables, PhyDescTables, Ray, HitBoxTestResult> MakeProcessorMultipleHitBoxTest(QueryExecutor queryExecutor)
        {
            var queryAvatars = new Query().Join<GameStateTables>().Components<Transformation, Mannequin>(ts => ts.transformation, ts => ts.mannequin)
                .Join<PhyDescTables>(ts => ts.mannequin, c => c.mannequinDesc)
                .Components<MannequinDesc>(ts => ts.mannequinDesc)
                .Prepare(queryExecutor);

            var queryHitBoxDesc = new Query()
            .Join<PhyDescTables>().Components<HitBoxDesc>(ts => ts.hitBoxDesc)
            .Prepare(queryExecutor);

            return (GameStateTables gsTables, PhyDescTables phyDescTables, Ray ray, HitBoxTestResult hitTestResult) =>
            {
                queryAvatars.Exec(null, gsTables, phyDescTables,
                (GameState gs, ulong id, ref Transformation transform, ref Mannequin mannequin, ulong mannequinDescID, ref MannequinDesc mannequinDesc) =>
                {
                    if (id == hitTestResult.shooter) return;

                    var transformPosition = transform.position;
                    var transformRotation = transform.rotation;
                    Vector3 position = transformPosition + Quaternion.Transform(mannequinDesc.position, transformRotation);
                    Quaternion rotation = transformRotation * mannequinDesc.rotation;
                    float distance;

                    if (RayCast(ray, position, rotation, mannequinDesc.size, hitTestResult.radius, out distance) && distance > -hitTestResult.radius.X)
                    {
                        // iterates on all the mannequin hitboxes
                        queryHitBoxDesc.Exec(gs, phyDescTables, (GameState gs2, ulong hitBoxDescId, ref HitBoxDesc hitBoxDesc) =>
                        {
                            if (hitBoxDesc.mannequinDesc == mannequinDescID)
                            {
                                position = transformPosition + Quaternion.Transform(hitBoxDesc.position, transformRotation);
                                rotation = transformRotation * hitBoxDesc.rotation;
                                if (RayCast(ray, position, rotation, hitBoxDesc.size, hitTestResult.radius, out distance) && distance > -hitTestResult.radius.X && distance < hitTestResult.distance)
                                {
                                    hitTestResult.distance = distance;
                                    hitTestResult.victim = id;
                                    hitTestResult.hitBoxType = hitBoxDesc.hitBoxType;
                                    hitTestResult.hitBoxDesc = hitBoxDescId;
                                }
                            }
                        }
        );
                    }
                }
                );
            };
        }

        [ProcessorMaker(ProcessorName.Explosion)]
        public Action<GameState> MakeProcessorExplosion(QueryExecutor queryExecutor)
        {
            var queryExplosion = new Query().Join<GameStateTables>().Components<Explosion>(ts => ts.explosion)
            .Prepare(queryExecutor);

            var queryVictim = new Query().Join<GameStateTables>().Components<Transformation, Mannequin>(ts => ts.transformation, ts => ts.mannequin)
            .Prepare(queryExecutor);

            var queryHitBoxDesc = new Query().Join<PhyDescTables>().Components<HitBoxDesc>(ts => ts.hitBoxDesc)
            .Prepare(queryExecutor);

            var queryRemoveExplosionEffect = new Query().Join<GameStateTables>().Components<ExplosionEffect>(ts => ts.explosionEffect, (c, ts) => c.expireTime <= ts)
            .Prepare(queryExecutor);

            return (GameState gamestate) =>
            {
                queryExplosion.Exec(gamestate, gamestate.tables,
                    (GameState gs, ulong explosionID, ref Explosion explosion) =>
                    {
                        var explosinPosition = explosion.position;
                        var minDamage = explosion.minDamage;
                        var maxDamage = explosion.maxDamage;
                        var minDamageDistance = explosion.minDamageDistance;
                        var maxDamageDistance = explosion.maxDamageDistance;
                        var culpritAvatar = explosion.culpritAvatar;
                        var culpritClient = explosion.culpritClient;
                        var itemId = explosion.itemId;


                        // compute team of culprit
                        Client culprit = default(Client);
                        gs.tables.client.TryGetCopy(culpritClient, ref culprit);
                        var team = culprit.team;

                        // apply explosion damage
                        queryVictim.Exec(gamestate, gamestate.tables,
                            (GameState gs3, ulong victimID, ref Transformation transform, ref Mannequin mannequin) =>
                            {

                                // check friendfire
                                Avatar avatar = default(Avatar);
                                if (gs3.tables.avatar.TryGetCopy(victimID, ref avatar) && avatar.team == team && avatar.client != culpritClient) return;

                                Vector3 distVec = transform.position - explosinPosition;
                                var distSq = distVec.LengthSquared();
                                if (distSq > minDamageDistance * minDamageDistance) return;

                                float damage;
                                if (distSq < 1e-6f)
                                {
                                    damage = maxDamage;
                                }
                                else
                                {
                                    var dist = (float)Math.Sqrt(distSq);
                                    var transformPosition = transform.position;
                                    var transformRotation = transform.rotation;
                                    var mannequinDesc = mannequin.mannequinDesc;
                                    bool hit = false;
                                    queryHitBoxDesc.Exec(gs3, gs3.phyDescTables, (GameState gs4, ulong hitBoxDescId, ref HitBoxDesc hitBoxDesc) =>
                                    {
                                        if (hitBoxDesc.mannequinDesc == mannequinDesc)
                                        {
                                            var hitBoxWorldPosition = transformPosition + Quaternion.Transform(hitBoxDesc.position, transformRotation);

                                            Ray ray = new Ray(explosinPosition, Vector3.Normalize(hitBoxWorldPosition - explosinPosition));
                                            RayCastResult rayCastResult;
                                            if (shootSpace.RayCast(ray, dist, f => f.Tag == null, out rayCastResult))
                                            {
                                                return;
                                            }

                                            hit = true;
                                        }
                                    });

                                    if (!hit)
                                    {
                                        return;
                                    }

                                    damage = Math.Min(maxDamage, (minDamage * (dist - maxDamageDistance) + maxDamage * (minDamageDistance - dist)) / (minDamageDistance - maxDamageDistance));
                                }

                                var dmgId = (ulong)gs3.tables.gameEntity.Next();
                                gs3.tables.damage.Add(dmgId, new Damage
                                {
                                    attackerAvatar = culpritAvatar,
                                    attackerClient = culpritClient,
                                    victimAvatar = victimID,
                                    absoluteDamage = (int)damage,
                                    dmgType = Damage.DamageType.Explosion,
                                    itemId = itemId,
                                });
                            });
                    });
                gamestate.tables.explosion.Clear();

                var deleterExplosion = gamestate.tables.GetDeferredDeleter(gamestate.tables.explosionEffect);

                queryRemoveExplosionEffect.Exec(gamestate, gamestate.tables, gamestate.Time,
                    (GameState gs, ulong explosionId, ref ExplosionEffect explosionEffect) =>
                    {
                        deleterExplosion.Delete(explosionId);
                    });
            };
        }

        [ProcessorMaker(ProcessorName.PlaceMine)]
        public Action<GameState> MakeProcessorPlaceMine(QueryExecutor queryExecutor)
        {
            var query = new Query().Join<InputActionTables>().Components<PlaceMine>(ts => ts.placeMine).Prepare(queryExecutor);

            return (GameState gamestate) =>
            {
                query.Exec(gamestate, gamestate.inputActions, (GameState gs, ulong mineID, ref PlaceMine placeMine) =>
                {
                    Ray ray = new Ray(placeMine.position, Vector3.Down);
                    RayCastResult rayCastResult;

                    if (space.RayCast(ray, 1000, out rayCastResult))
                    {
                        gs.tables.mine.Add(mineID, new Mine()
                        {
                            owner = placeMine.owner,
                            minDamage = placeMine.minDamage,
                            maxDamage = placeMine.maxDamage,
                            detectionRangeSq = placeMine.detectionRangeSq,
                            minDamageDistance = placeMine.minDamageDistance,
                            maxDamageDistance = placeMine.maxDamageDistance,
                            activationTime = placeMine.activationTime,
                            explosionDelay = placeMine.explosionDelay,
                            explosionTime = 8379608,//further away as possible
                            item = placeMine.item,
                        });

                        gs.tables.transformation.Add(mineID, new Transformation()
                        {
                            position = rayCastResult.HitData.Location,
                            rotation = Quaternion.Identity
                        });

                        gs.tables.health.Add(mineID, new Health()
                        {
                            hp = 100,
                            maxHp = 100,
                        });

                        gs.tables.mannequin.Add(mineID, new Mannequin()
                        {
                            mannequinDesc = gs.phyDescTables.mannequinDesc.First(a => a.type == MannequinType.Box),
                        });
                    }
                });
                gamestate.inputActions.placeMine.Clear();
            };
        }



        //Doesn't contain Path Finding for the momment
        [ProcessorMaker(ProcessorName.PlaceBeacon)]
        public Action<GameState> MakeProcessorPlaceBeacon(QueryExecutor queryExecutor)
        {
            var query = new Query().Join<InputActionTables>().Components<PlaceBeacon>(ts => ts.placeBeacon).Prepare(queryExecutor);
            return (GameState gamestate) =>
            {
                query.Exec(gamestate, gamestate.inputActions, (GameState gs, ulong beaconID, ref PlaceBeacon placeBeacon) =>
                {
                    Ray ray = new Ray(placeBeacon.position, Vector3.Down);
                    RayCastResult rayCastResult;

                    if (space.RayCast(ray, 1000, out rayCastResult))
                    {
                        gs.tables.beacon.Add(beaconID, new Beacon()
                        {
                            owner = placeBeacon.owner,
                            detectionRangeSq = placeBeacon.detectionRangeSq,
                        });

                        gs.tables.transformation.Add(beaconID, new Transformation()
                        {
                            position = rayCastResult.HitData.Location,
                            rotation = Quaternion.Identity
                        });

                        gs.tables.health.Add(beaconID, new Health()
                        {
                            hp = 100,
                            maxHp = 100,
                        });

                        gs.tables.mannequin.Add(beaconID, new Mannequin()
                        {
                            mannequinDesc = gs.phyDescTables.mannequinDesc.First(a => a.type == MannequinType.Box),
                        });
                    }
                });
                gamestate.inputActions.placeBeacon.Clear();
            };
        }




        public struct PhysicsBody : IComponent
        {
            public TBody body;
        }
        public struct PhysicsCharacterController : IComponent
        {
            public PhyCharacterController ctrl;
        }
    }
#endif
}
