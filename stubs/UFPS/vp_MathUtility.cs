// Stand-in for vp_MathUtility of the UFPS asset, written for this repository from its one caller
// (the client's mouse-look smoothing). Like the asset's scripts, it is in the global namespace.
using UnityEngine;

public static class vp_MathUtility
{
	/// <summary>value, with each NaN component replaced by that of fallback.</summary>
	public static Vector2 NaNSafeVector2(Vector2 value, Vector2 fallback)
	{
		return new Vector2(float.IsNaN(value.x) ? fallback.x : value.x, float.IsNaN(value.y) ? fallback.y : value.y);
	}
}
