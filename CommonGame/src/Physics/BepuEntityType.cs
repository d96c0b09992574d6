/*
 * Lists the BEPU entity shape kinds: box, sphere, capsule, mesh and terrain.
 */
namespace Common.Game.Physics {

	public enum BepuEntityType {

		Box,
		Sphere,
		Capsule,
		Mesh,
		Terrain

	} // BepuEntityType

}
