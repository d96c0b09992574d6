/*
 * Sets a locator's scan, follow and visible ranges, visible angle and height difference, and the
 * follow and scan intervals.
 */
using ES;

namespace Common.Game {

	public struct LocatorDesc : IComponent {

		public float scanRange;
		public float followRange;
		public float visibleRange;
		public float visibleAngle;
		public float visibleHeightDiff;
		public float followInterval;
		public float scanInterval;

	}

}
