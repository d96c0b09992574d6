using ES;
using BEPUutilities;
using Common.Game.Physics;

namespace Common.Game {

	/// <summary>
	/// This holds a shot ray, with the client's view of what it hit.
	/// </summary>
	public struct ShotRay : IComponent {

		public int time;
		/// <summary>
		/// The ray runs from origin to target.
		/// </summary>
		public Vector3 origin;
		public Vector3 target;
		/// <summary>
		/// This is the id of the mannequin that was hit, if any. The hit zone is found from it.
		/// </summary>
		public ulong clientHitMannequin; // id мэнекина, в который попали (если есть). по нему определяется зона попадания
		/// <summary>
		/// This is the limb type taken directly from the hit box, used instead of the hit zone.
		/// </summary>
		public HitBoxType clientHitBoxType; // вместо зоны попадания, прямо взятой тип конечности из хитбокса

	}

}
