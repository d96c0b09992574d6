using ES;
using ES.Constraints;
using Common.Game.Physics;
using BEPUutilities;

namespace Common.Game
{
	public struct GameTime : IComponent
	{
		/// <summary>
		/// The id of the single game time row.
		/// </summary>
		public const ulong ID = 1;
		/// <summary>
		/// Other time fields marked Size(24) share this packing.
		/// </summary>
		[Size(24)]
		public int time;
	}
}
