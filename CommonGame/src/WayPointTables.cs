/*
 * Holds way points, which table packing skips, with their entity ids drawn from the range 1000000
 * to 2000000.
 */
using BEPUutilities;
using ES;
using Common.Debug;

namespace Common.Game
{
	public class WayPointTables : TableSet<WayPointTables>
	{
		[DontPackAttribute]
		public Table<WayPoint> wayPoint;

		[RangeAttribute(1000000, 2000000)]
		public EIDRange wayPointEntity;
	}
}
