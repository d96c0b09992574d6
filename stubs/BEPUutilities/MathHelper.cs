// Stand-in for BEPUutilities (BEPUphysics v1), written for this repository from what its callers use.
using System;

namespace BEPUutilities {
	public static class MathHelper {
		public const float Pi = (float)Math.PI;

		public static float ToRadians(float degrees) { return degrees * (Pi / 180f); }

		/// <summary>Limits value to [min, max].</summary>
		public static float Clamp(float value, float min, float max) {
			if (value < min) {
				return min;
			}
			if (value > max) {
				return max;
			}
			return value;
		}
	}
}
