using ES;

namespace Common.Game {

	/// <summary>
	/// Request to merge the client's live score into its total and best score. Keyed by the client id.
	/// </summary>
	public struct UpdateTotalAndBestScore : IComponent {
	}

}
