/*
 * Lists mannequin kinds: humanoid standing, humanoid crouching and box.
 */
namespace Common.Game.Physics {

	public enum MannequinType {

		HumanoidStand,
		HumanoidCrouch,
		Box

	}

}
