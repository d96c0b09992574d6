/*
 * Lists hit box kinds Head, Arm, Body, Leg and BoundingVolume, valued 0 to 4.
 */
namespace Common.Game.Physics {

	public enum HitBoxType {

		Head,
		Arm,
		Body,
		Leg,
		BoundingVolume

	}

}
