/*
 * Per-client bookkeeping: kill sequence and its end time, innocent deaths, and playing start time.
 */
using ES;
using ES.Constraints;
using Common.Game.Physics;
using BEPUutilities;

namespace Common.Game
{
	public struct ClientMetaData : IComponent
	{
		public int killSequence;
		public int killSequenceEndTime;
        public int innocentDeaths;
        public int startPlayingTime;
	}
}
