/*
 * Initializes the base packers, adding component packers and comparers only when generating IL.
 */
using ES;

namespace Common.Game {
	public class DataPackerGame : DataPacker {
		
		public static void Init(bool generateIL = true) {
			InitPackers(generateIL);
			if (generateIL) {
				InitComponentPackersAndComparers();
			}
		}
	}
}
