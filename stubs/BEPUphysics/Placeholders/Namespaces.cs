// Stand-in for BEPUphysics v1, written for this repository from what its callers use.
// The repository imports these namespaces but uses no type from them; these keep the namespaces.

namespace BEPUphysics.Character {
	internal static class NamespacePlaceholder {
	}
}

namespace BEPUphysics.MathExtensions {
	internal static class NamespacePlaceholder {
	}
}
