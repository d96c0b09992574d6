/*
 * Sets the qte time and distance and the attack angle, range and height difference.
 */
using ES;

namespace Common.Game {

	public struct QteDesc : IComponent {

		public float qteTime;
		public float qteDistance;
		public float attackAngle;
		public float attackRange;
		public float attackHeightDiff;

	}

}
