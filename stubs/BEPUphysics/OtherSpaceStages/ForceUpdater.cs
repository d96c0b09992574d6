// Stand-in for BEPUphysics v1, written for this repository from what its callers use.
using BEPUutilities;

namespace BEPUphysics.OtherSpaceStages {
	public class ForceUpdater {
		/// <summary>Acceleration applied to dynamic entities by Space.Update; BEPU's default is (0, -9.81, 0).</summary>
		public Vector3 Gravity { get; set; } = new Vector3(0, -9.81f, 0);
	}
}
