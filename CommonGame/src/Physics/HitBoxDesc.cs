/*
 * Describes a hit box by its mannequin desc, position, rotation, size and hit box type.
 */
using ES;
using BEPUutilities;

namespace Common.Game.Physics {

	public struct HitBoxDesc : IComponent {

		public ulong mannequinDesc;
		public Vector3 position;
		public Quaternion rotation;
		public Vector3 size;
		public HitBoxType hitBoxType;

	}

}
