using System.IO;
using BEPUutilities;
using Common;
using Common.Debug;
using Common.Game;
using Common.Game.Physics;
using ES;
using Xunit;

namespace Tests.CommonGame
{
	// a PhyBepuScene made as GameMatchWorker makes it: the level file read by PhyBepu, PhyBoss with a
	// PhyBepuBackend, CreateScene; rays are cast by the PlaceMine processor, which drops the mine
	// straight down onto the first surface below it
	public class PhyBepuSceneTests
	{
		readonly Monitor monitor = new Monitor();
		readonly QueryExecutor queryExecutor = new QueryExecutor(null);

		static PhyBepuSceneTests()
		{
			Startup.Run();
		}

		public PhyBepuSceneTests()
		{
			monitor.Init(new Logger());
		}

		static PhyBepuDesc Box(Vector3 position, float width, float height, float length)
		{
			return new PhyBepuDesc { type = BepuEntityType.Box, position = position, orientation = Quaternion.Identity, width = width, height = height, length = length };
		}

		PhyBepuScene Scene(params PhyBepuDesc[] level)
		{
			var file = Path.GetTempFileName();
			PhyBepu.WriteBepuDesc(file, level);
			PhyBepu.ReadBepuDescMemory(File.ReadAllBytes(file), out var desc);
			File.Delete(file);
			var boss = new PhyBoss(monitor);
			boss.SetBackend(b => new PhyBepuBackend(b));
			return boss.backend.CreateScene(desc);
		}

		GameState State(PhyDescTables phyDesc)
		{
			return new GameState(monitor, new TableComparer(), phyDesc, new UserTables(), new ItemTables(), new CardTables(), new MatchStateTables(), new InputActionTables(), new NavAgentTables(), new AchievementTables(), new AchievementTables());
		}

		static float DropMine(PhyBepuScene scene, QueryExecutor queryExecutor, GameState gs, Vector3 from)
		{
			gs.inputActions.placeMine.Add(500, new PlaceMine { owner = 1, position = from });
			scene.MakeProcessorPlaceMine(queryExecutor)(gs);
			return gs.tables.transformation.GetCopy(500).position.Y;
		}

		[Fact]
		public void RayHitsTheNearestShape()
		{
			var scene = Scene(
				Box(new Vector3(0, 0, 0), 20, 1, 20),
				new PhyBepuDesc { type = BepuEntityType.Sphere, position = new Vector3(6, 7, 0), orientation = Quaternion.Identity, radius = 1 },
				Box(new Vector3(0, 3, 0), 2, 2, 2));

			Assert.Equal(4f, DropMine(scene, queryExecutor, State(new PhyDescTables()), new Vector3(0, 10, 0)), 3);
		}

		// a box listed after another shape still stops a character's capsule
		[Fact]
		public void BoxAfterASphereStopsACapsule()
		{
			var scene = new PhyScene();
			scene.Add(new[] { new PhyBepuDesc { type = BepuEntityType.Sphere, position = new Vector3(6, 7, 0), orientation = Quaternion.Identity, radius = 1 }, Box(Vector3.Zero, 20, 1, 20) });
			Vector3 start = new Vector3(0, 5, 0), sweep = new Vector3(0, -10, 0);
			Assert.True(scene.ConvexCast(new PCapsule(0.9f, 0.3f), ref start, ref sweep, new System.Collections.Generic.List<RayHit>()));
		}

		// a sweep that passes a box's corner, leaving the box's z slab before it reaches its x slab,
		// does not touch it
		[Fact]
		public void SweepPastACornerMissesTheBox()
		{
			var transform = new RigidTransform(Vector3.Zero, Quaternion.Identity);
			var box = PBox.CreateBrushFromBox(1, 1, 1, ref transform);
			Vector3 start = new Vector3(-3, 0, 0), sweep = new Vector3(3, 0, 3);
			Assert.False(new PTracer().TraceCapsuleThroughBrush(ref box, 0, 0, ref start, ref sweep, out _));
		}

		// BoxShape holds half extents; the body made from it must be twice as big
		[Fact]
		public void BoxBodyIsBuiltFromHalfExtents()
		{
			var scene = Scene(Box(new Vector3(0, 0, 0), 20, 1, 20));
			var phyDesc = new PhyDescTables();
			phyDesc.material.Add(1, new Common.Game.Physics.Material());
			phyDesc.shape.Add(2, new Shape { material = 1 });
			phyDesc.box.Add(2, new Common.Game.Physics.BoxShape { hx = 1, hy = 1, hz = 1 });
			phyDesc.rigidBody.Add(3, new RigidBody { shape = 2 });
			var gs = State(phyDesc);
			gs.tables.transformation.Add(10, new Transformation { position = new Vector3(0, 2, 0), rotation = Quaternion.Identity });
			gs.tables.bodyVelocity.Add(10, new BodyVelocity());
			gs.tables.body.Add(10, new Body { rigidBody = 3 });

			scene.MakeProcessorUpdatePhysics(queryExecutor)(gs);

			Assert.Equal(3f, DropMine(scene, queryExecutor, gs, new Vector3(0, 10, 0)), 3);
		}
	}
}
