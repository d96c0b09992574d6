using System;

namespace Common.Game.Input {

	/// <summary>
	/// Each button is one bit. A set of buttons is the OR of their values.
	/// </summary>
	[Flags]
	public enum Buttons {

		/// <summary>
		/// No button held.
		/// </summary>
		None = 0,
		/// <summary>
		/// The values are distinct powers of two, from 1 up to 16384.
		/// </summary>
		Run = 1,
		Crouch = 2,
		Pickup = 4,
		Aim = 8,
		HoldBreath = 16,
		Jump = 32,
		Reload = 64,
		Shoot = 128,
		ChangeWeapon = 256,
		Knife = 512,
		Qte = 1024,
		Consume0 = 2048,
		Consume1 = 4096,
		Respawn = 8192,
		/// <summary>
		/// Suicide is bit 14, the highest bit in use.
		/// </summary>
		Suicide = 16384,
		/// <summary>
		/// Bit 15: the client sets it while F4 is held; the simulation does not read it.
		/// </summary>
		Screenshot = 32768

	} // Buttons

}
