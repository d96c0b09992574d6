/*
 * Holds whether an avatar's knife is Disable or Active, with its 24-bit hit time.
 */
using ES;
using ES.Constraints;

namespace Common.Game {

	[Require("avatar")]
	public struct KnifeState : IComponent {

		public State state;
		[Size(bits: 24)] public int hitTime;
		
		public enum State {

			Disable,
			Active

		}

	}

}
