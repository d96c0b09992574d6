// Stand-in for BEPUphysics v1, written for this repository from what its callers use.
// The repository imports these namespaces but uses no type from them; these keep the namespaces.
// BepuPhysics.Entities (v2 spelling) is imported by 002_GameClient PhyBepuUnityUtils.cs.

namespace BEPUphysics.Character {
	internal static class NamespacePlaceholder {
	}
}

namespace BEPUphysics.MathExtensions {
	internal static class NamespacePlaceholder {
	}
}

namespace BepuPhysics.Entities {
	internal static class NamespacePlaceholder {
	}
}
