// Stand-in for BEPUphysics v1, written for this repository from what its callers use.

namespace BEPUphysics.Materials {
	/// <summary>Friction and bounciness; stored only, this stand-in has no collision response.</summary>
	public class Material {
		public float StaticFriction { get; set; }
		public float KineticFriction { get; set; }
		public float Bounciness { get; set; }

		public Material(float staticFriction, float kineticFriction, float bounciness) {
			StaticFriction = staticFriction;
			KineticFriction = kineticFriction;
			Bounciness = bounciness;
		}
	}
}
