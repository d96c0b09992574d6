// Stand-in for BEPUutilities (BEPUphysics v1), written for this repository from what its callers use.
// The repository imports BEPUutilities.Threading but uses nothing from it; this keeps the namespace.

namespace BEPUutilities.Threading {
	internal static class NamespacePlaceholder {
	}
}
