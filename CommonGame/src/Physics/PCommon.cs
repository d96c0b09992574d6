/*
 * Defines two negative content codes: -1 for empty and -2 for solid.
 */
namespace Common.Game.Physics {

	public static class PCommon {
		public const int CONTENTS_EMPTY		= -1;
		public const int CONTENTS_SOLID		= -2;
	}

} // Common.Game.Physics
