/*
 * Holds a thrown grenade's owner, owner client and item ids, with its damage range, damage
 * distances and explosion time marked DontPack.
 */
using ES;

namespace Common.Game {

	public struct Grenade : IComponent {

		public ulong owner;
		public ulong ownerClient;
		public ulong itemId;
		[DontPack] public float minDamage;
		[DontPack] public float maxDamage;
		[DontPack] public float minDamageDistance;
		[DontPack] public float maxDamageDistance;
		[DontPack] public int explosionTime;

	}

}
