// Stand-in for CrossPlatformInputManager (Unity Standard Assets, CrossPlatformInput), written for
// this repository from what the client calls. As on a standalone build with no on-screen controls,
// it reads the engine's Input. Unity's Input Manager entries are both axes and buttons, while the
// Input stand-in keeps axis values only (it has no GetButton): a button is held while the entry of
// that name has a nonzero value.
using UnityEngine;

namespace UnityStandardAssets.CrossPlatformInput
{
	public static class CrossPlatformInputManager
	{
		/// <summary>The value of the named axis ("Horizontal", "Mouse X"...), 0 when unset.</summary>
		public static float GetAxis(string name) { return Input.GetAxis(name); }

		/// <summary>True while the named button ("Jump", "Shoot"...) is held.</summary>
		public static bool GetButton(string name) { return Input.GetAxis(name) != 0f; }
	}
}
