using ES;

namespace Common.Game {

	/// <summary>
	/// Holds a team's int mask.
	/// </summary>
	public struct Team : IComponent {

		public int mask;

	}

}
