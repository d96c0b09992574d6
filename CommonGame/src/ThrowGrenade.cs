/*
 * Requests a grenade throw by an avatar with an item id and a float explosion time.
 */
using ES;
using ES.Constraints;

namespace Common.Game {

	public struct ThrowGrenade : IComponent {

		[Refer("avatar")] public ulong owner;
		public ulong itemId;
		public float explosionTime;

	}

}
