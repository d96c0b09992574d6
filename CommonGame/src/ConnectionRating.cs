/*
 * Client component with a connection rating and a lerp time, each with its own Size.
 */
using ES;
using ES.Constraints;
using Common.Game.Physics;
using BEPUutilities;

namespace Common.Game
{
	[Require("client")]
	public struct ConnectionRating : IComponent
	{
		[Size(8)]
		public int rating;
		[Size(6)]
		public uint lerpTime;
	}
}
