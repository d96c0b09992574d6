using BEPUutilities;
using ES;

namespace Common.Game
{
	// Asset naming for the map, way point and ladder data of a board
	public static class MapUtility
	{
		/// <summary>
		/// Suffixes are added to the board name to find its asset.
		/// </summary>
		public const string WayPointsNameExtension = "_waypoints";
		public const string MapPointsNameExtension = "_mappoints";
		public const string LaddersNameExtension = "_ladders";

		public static string AddWayPointsNameExtension (string name)
		{
			return name + WayPointsNameExtension;
		}

		public static string AddMapPointsNameExtension (string name) {
			return name + MapPointsNameExtension;
		}

		public static string AddLaddersNameExtension (string name)
		{
			return name + LaddersNameExtension;
		}

	}
}
