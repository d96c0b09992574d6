/*
 * Converts values to ticks at 30 per unit; float and double results truncate toward zero, so 1.99
 * gives 59.
 */
namespace Common.Game {
	public static class ToTicksExtension {
		public static int ToTicks(this float f) {
			return (int)(f * 30d);
		}
		public static int ToTicks(this double d) {
			return (int)(d * 30d);
		}
		public static int ToTicks(this int i) {
			return i * 30;
		}
        public static float ToFloatTicks(this float f) {
            return (float)(f * 30d);
        }
    }
}
