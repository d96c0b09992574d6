namespace GameClient
{
	/// <summary>
	/// Team ids of a match: the two teams whose TeamScore rows the match creates (ids 1 and 2).
	/// </summary>
	public enum TeamType
	{
		Gryffindor = 1,
		Slytherin = 2
	}
}
