// Stand-in for the game's server, written for this repository: the data of one map as the game
// server stand-in loads it (and as a client host can read it to build the map scene's objects).
//
// A map is two files in content/scenes/<map>/ of the client's resources:
//   <map>.bepu.bytes   the map's physics, as PhyBepu.WriteBepuDesc writes it and the client's
//                      SceneLoader loads it ("content/scenes/<map>/<map>.bepu")
//   <map>_mapdata.txt  three table sets in the project's own text format (TableSet.PackJSON, as
//                      Editor.Load reads it), each headed by its type's name on a line of its own:
//                        GameStateTables  spawnZone, spawnPoint (per team), zombieSpawnPoint,
//                                         zombieCommanderDesc: the map's own rows (mapEntity ids)
//                        MatchStateTables matchSettings (row 1): the match's timing
//                        PhyDescTables    the physics descriptions: character controller,
//                                         mannequins, hit boxes, the grenade's body
//                      Lines starting with // outside the sets are comments.
using System;
using System.IO;
using Common.Game;
using Common.Game.Physics;

namespace GameServer
{
	public class MapData
	{
		public readonly string name;
		public readonly GameStateTables state = new GameStateTables();
		public readonly MatchStateTables matchState = new MatchStateTables();
		public readonly PhyDescTables physics = new PhyDescTables();
		public readonly PhyBepuDesc[] scene;

		public MapData(string scenesPath, string name)
		{
			this.name = name;
			var folder = Path.Combine(scenesPath, name);
			PhyBepu.ReadBepuDescMemory(File.ReadAllBytes(Path.Combine(folder, name + ".bepu.bytes")), out scene);
			Load(Path.Combine(folder, name + "_mapdata.txt"), state, matchState, physics);
		}

		public static bool Exists(string scenesPath, string name)
		{
			return !string.IsNullOrEmpty(name) && File.Exists(Path.Combine(scenesPath, name, name + "_mapdata.txt")) && File.Exists(Path.Combine(scenesPath, name, name + ".bepu.bytes"));
		}

		/// <summary>
		/// Reads the table sets of a _mapdata.txt file into the sets given, each found by its type's
		/// name; a set the file does not hold stays empty.
		/// </summary>
		public static void Load(string path, params ES.ITableSet[] sets)
		{
			var lines = File.ReadAllLines(path);
			for (int i = 0; i < lines.Length; i++)
			{
				var header = lines[i].Trim();
				if (header.Length == 0 || header.StartsWith("//"))
					continue;
				var set = Array.Find(sets, s => s.GetType().Name == header);
				if (set == null || i + 1 >= lines.Length || lines[i + 1].Trim() != "{")
					throw new Exception(path + ":" + (i + 1) + ": expected the name of one of the table sets, then {");
				int end = Array.FindIndex(lines, i + 1, l => l.TrimEnd() == "}");
				if (end < 0)
					throw new Exception(path + ":" + (i + 2) + ": the set " + header + " has no closing }");
				set.GetType().GetMethod("UnpackJSON", new[] { typeof(string[]) }).Invoke(set, new object[] { lines[(i + 1)..(end + 1)] });
				i = end;
			}
		}
	}
}
