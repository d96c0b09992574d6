using ES;
using ES.Constraints;
using BEPUutilities;

namespace Common.Game {

	/// <summary>
	/// This is a placed mine. Only the owner and the position are packed. Every other field is
	/// marked DontPack.
	/// </summary>
	public struct Mine : IComponent {

		/// <summary>
		/// The owner must be an avatar entity.
		/// </summary>
		[Refer("avatar")] public ulong owner;
		[DontPack] public float minDamage;
		[DontPack] public float maxDamage;
		/// <summary>
		/// This is a squared range, so it compares against squared distances. For example, a range
		/// of 3 gives 9.
		/// </summary>
		[DontPack] public float detectionRangeSq;
		[DontPack] public float minDamageDistance;
		[DontPack] public float maxDamageDistance;
		[DontPack] public int activationTime;
		/// <summary>
		/// The delay runs from detection to explosion. The activation time gates detection.
		/// </summary>
		[DontPack] public int explosionDelay;
		[DontPack] public ulong item;
		[DontPack] public int explosionTime;
		/// <summary>
		/// The position is packed as a small float of 4 exponent bits and 7 mantissa bits per axis.
		/// </summary>
		[Size(index: 1, bits: 4, fractionBits: 7)] public Vector3 position;
	}

}
