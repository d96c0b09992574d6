/*
 * Holds the PhyBoss used by the physics code and registers web handlers on its monitor that save
 * or reload boss.tables as JSON. It also merges optional hit-box data and creates PhyBepuScene
 * instances from descriptor arrays.
 */
using Common.Debug;

namespace Common.Game.Physics
{
	public class PhyBepuBackend
	{
		internal readonly ILogger log;
		
		public PhyBoss boss { get; protected set; }
		
		public PhyBepuBackend( PhyBoss boss )
		{
			this.boss = boss;
			log = boss.monitor.Log;
			boss.monitor.RegisterWWW( delegate (AutoServer.Server www, Editor editor) {
				www.AddHandler("/phy/save/", delegate (string ctx) {
					Editor.Save(boss.tables,"gameserver/phy_common_data.json");
					return "saved";
				});
				// Reset runs before Load so the reload starts from reset tables.
				www.AddHandler("/phy/load/", delegate (string ctx) {
					boss.tables.Reset();
					Editor.Load(boss.tables,"gameserver/phy_common_data.json" );
					return "loaded";
				});
			} );

		}
		
		public bool Start()
		{
			return true;
		}
		
		public void LoadCommonData( PhyDescTables tables )
		{
			// The hit-box file is optional; it is loaded into separate tables and then merged,
			// rather than loaded straight into tables.
			if(System.IO.File.Exists("gameserver/hit_boxes.json"))
			{
				PhyDescTables tempTables = new PhyDescTables();
				Editor.Load( tempTables, "gameserver/hit_boxes.json" );
				tables.Merge(tempTables);
			}
		}
		
		public void Shutdown()
		{
		}
		
		public void Load( string commonDataFileName )
		{
			Editor.Load( boss.tables, commonDataFileName );
		}
		
		public PhyBepuScene CreateScene( PhyBepuDesc[] phyDesc )
		{
			PhyBepuScene phyScene = new PhyBepuScene( this, phyDesc );
			return phyScene;	
		}
	}
}
