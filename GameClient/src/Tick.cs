namespace GameClient
{
	/// <summary>
	/// The match runs at 30 ticks per second (see ToTicksExtension and GameMatch.FixedDeltaTime).
	/// </summary>
	public static class Tick
	{
		/// <summary>
		/// Seconds per tick: a tick count times this gives seconds.
		/// </summary>
		public const float inverseRate = 1f / 30f;
	}
}
