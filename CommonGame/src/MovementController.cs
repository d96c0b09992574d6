/*
 * Holds a movement controller's desc id, time, moving flag, sum and velocity vectors, a bigAngle
 * flag, rotation time, angle, rotation from and to, and suspend, freeze and straight flags.
 */
using ES;
using BEPUutilities;

namespace Common.Game {

	public struct MovementController : IComponent {

		public ulong desc;
		public int time;
		public bool moving;
		public Vector3 sum;
		public Vector3 vel;
		public bool bigAngle;
		public float rotationTime;
		public float angle;
		public Quaternion rotationTo;
		public Quaternion rotationFrom;
		public bool suspend;
		public bool freeze;
		public bool straight;

	}

}
