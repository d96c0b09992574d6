using ES;
using BEPUutilities;

namespace Common.Game {
	
	/// <summary>
	/// Position and rotation are interpolated. Only the position and the rotation angle are packed.
	/// </summary>
	public struct Transformation : IComponent {

		/// <summary>
		/// The position is packed as a small float of 6 exponent bits and 10 mantissa bits per axis.
		/// </summary>
		[Interpolate] [Size(index: 1, bits: 6, fractionBits: 10)] public Vector3 position;
		[Interpolate] [DontPack] public Quaternion rotation;
		/// <summary>
		/// The rotation angle stands in for the quaternion, which is not packed.
		/// </summary>
		[Size(index: 0, bits: 5, fractionBits: 8)] public float rotationAngle;

	}

}
