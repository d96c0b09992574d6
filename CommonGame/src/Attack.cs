using ES;
using ES.Constraints;
using Common.Game.Physics;
using BEPUutilities;

namespace Common.Game
{
	public struct Attack : IComponent
	{
        /// <summary>
        /// The avatar doing the attacking
        /// </summary>
		public ulong attacker;
        /// <summary>
        /// The avatar being damaged
        /// </summary>
        public ulong victim;
		/// <summary>
		/// time uses the same Size(24) packing as GameTime.time here.
		/// </summary>
		[Size(24)]
		public int time;
	}
}
