using ES;
using ES.Constraints;
using Common.Game.Physics;
using BEPUutilities;

namespace Common.Game
{
	public struct Flinch : IComponent
	{
        /// <summary>
        /// The avatar being force to move
        /// </summary>
		[Refer("avatar")]
		public ulong victim;
		/// <summary>
		/// time uses GameTime's Size(24) packing; direction and damage both use Size(1,4,6).
		/// </summary>
		[Size(24)]
		public int time;
		[Size(1,4,6)] // resolution 1 million
		public Vector3 direction;
		[Size(1,4,6)] // resolution 1 million, about 8 mNewton
		public float damage;
	}
}
