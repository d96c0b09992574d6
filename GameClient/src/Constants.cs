namespace GameClient
{
	public static class Constants
	{
		/// <summary>
		/// Id of the one MatchState row of a match.
		/// </summary>
		public const ulong matchStateID = 1;
	}
}
