/*
 * Holds the table of navigation agents as one table set.
 */
using System.Net.Sockets;
using BEPUutilities;
using ES;

namespace Common.Game
{
	public class NavAgentTables : TableSet<NavAgentTables>
	{
		public Table<NavAgent> navAgent;
	}
}
