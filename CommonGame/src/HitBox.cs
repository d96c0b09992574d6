/*
 * Holds a hit box's time, observe time, victim id and hit box desc id.
 */
using ES;

namespace Common.Game {

	public struct HitBox : IComponent {

		public int time;
		public int observeTime;
		public ulong victim;
		public ulong hitBoxDesc;

	}

}
