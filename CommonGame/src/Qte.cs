/*
 * Holds a Qte stage (None, Fight or Win), target and desc ids, and a 24-bit time.
 */
using ES;
using ES.Constraints;

namespace Common.Game {

	public struct Qte : IComponent {

		public Stage stage;
		public ulong target;
		public ulong desc;
		[Size(bits: 24)] public int time;

		public enum Stage {

			None,
			Fight,
			Win

		}

	}

}
