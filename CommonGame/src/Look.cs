using ES;
using ES.Constraints;
using BEPUutilities;

namespace Common.Game {

	/// <summary>
	/// A Look component is only valid on an entity that has a transformation.
	/// </summary>
	[Require("transformation")]
	public struct Look : IComponent {

		/// <summary>
		/// The dir field is interpolated but never packed. Only yaw and pitch are sent.
		/// </summary>
		[DontPack] [Interpolate] public Quaternion dir;
		/// <summary>
		/// Yaw and pitch (degrees) are packed as small floats of 5 exponent bits and 6 mantissa bits each.
		/// </summary>
		[Size(index: 0, bits: 5, fractionBits: 6)] public float yaw;
		/// <summary>
		/// The index separates the packing slot of pitch from that of yaw.
		/// </summary>
		[Size(index: 1, bits: 5, fractionBits: 6)] public float pitch;

	}

}
