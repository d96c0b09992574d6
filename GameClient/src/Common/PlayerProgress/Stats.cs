namespace Common.PlayerProgress
{
	/// <summary>
	/// Byte indexes into the eight display stats of a weapon (ItemDisplayStats.characteristic0..7),
	/// in the order of EquipItemStats.WeaponsConstraints.
	/// </summary>
	public enum Stats : byte
	{
		DamagePerBullet		= 1,	// WeaponsConstraints.Damage
		Distance			= 2,	// WeaponsConstraints.Distance
		Firerate			= 3,	// WeaponsConstraints.Firerate
		ReloadClipSize		= 6,	// WeaponsConstraints.Magazine
		BulletsLeftInClip	= 7,	// WeaponsConstraints.Ammunition
	}
}
