/*
 * Component structs for card and map data tables, with no methods. A ModifierValue row ties a card
 * to one character sheet parameter and an amount. Card code looks that parameter up by name among
 * the float fields of CharacterSheetParams, the sheet of an avatar or weapon, and adds or
 * multiplies the amount into it. MegaCardPiece rows link plain cards to the mega card they are
 * forged into. Map rows and MapRequiredPlayerLevel rows are matched by row index, not by id.
 */
namespace Common
{
    /// <summary>
    /// A card changes the character sheet parameter charSheetParamName (a CharSheetParamName id)
    /// by value; CharSheetParamOperator says how.
    /// </summary>
    public struct ModifierValue : ES.IComponent
    {
        /// <summary>
        /// Id of the card that carries this modifier.
        /// </summary>
        public ulong card;

        /// <summary>
        /// Holds a row id of the CharSheetParamName table, not a field name; the name stored in
        /// that row picks the CharacterSheetParams field to change.
        /// </summary>
        public ulong charSheetParamName;

        /// <summary>
        /// The amount applied to the chosen field. For example, adding 0.1 to a spreadMin of 0.5
        /// gives 0.6, and multiplying a health of 100 by 1.1 gives 110.
        /// </summary>
        public float value;
    }

    /// <summary>
    /// pieceCard is one of the cards forged into the mega card megaCard.
    /// </summary>
    public struct MegaCardPiece : ES.IComponent
    {
        /// <summary>
        /// Id of the mega card; rows that share this id together list its pieces.
        /// </summary>
        public ulong megaCard;

        /// <summary>
        /// Id of one card used as a piece of megaCard.
        /// </summary>
        public ulong pieceCard;
    }

    /// <summary>
    /// Character sheet of an avatar or a weapon. Field names are the card parameter names
    /// (CharSheetParamName.name): the card code looks fields up by that name and adds or multiplies
    /// a float into them, so a parameter that cards change must be a float field.
    /// </summary>
    public struct CharacterSheetParams : ES.IComponent
    {
        /// <summary>
        /// The fields are sorted by name, and the card lookup goes by name, so their order means
        /// nothing to it. Renaming a field cuts it off from every card row whose parameter name is
        /// the old name.
        /// </summary>
        public float aimWorldCameraFov;
        public float aimingSpeed;
        public float armour;
        public float avatarHeight;
        public float avatarHeightChangeSpeed;
        /// <summary>
        /// Counts such as beaconCount, grenadeCount and mineCount are floats too, because cards add
        /// or multiply a float into any field they change.
        /// </summary>
        public float beaconCount;
        public float beaconDetectionRange;
        public float bulletsPerShot;
        public float defaultWorldCameraFov;
        public float enableToShootChangeSpeed;
        public float endurance;
        public float enduranceDepletionHoldBreath;
        public float enduranceRegen;
        public float enduranceRequiredToHoldBreath;
        public float enduranceRequiredToRun;
        public float fallDamageMaximum;
        public float fallDamageMedium;
        public float fallDamageMinimum;
        public float fallDamageSpeedMaximum;
        public float fallDamageSpeedMedium;
        public float fallDamageSpeedMinimum;
        public float grenadeCount;
        public float grenadeMaxDamage;
        public float grenadeMaxDamageDistance;
        public float grenadeMinDamage;
        public float grenadeMinDamageDistance;
        public float gunKickCenterAccMagnitude;
        public float gunKickDeadZone;
        public float gunKickLimitX;
        public float gunKickLimitY;
        public float gunKickReducedKickBullets;
        public float gunKickReducedKickPercent;
        public float gunKickSpeedDecay;
        public float gunKickSpeedMax;
        public float gunKickStaticDecay;
        public float gunKickVMaxX;
        public float gunKickVMaxY;
        public float gunKickVMinX;
        public float gunKickVMinY;
        public float gunKickVelocityDeadZone;
        public float health;
        public float jumpCDMinToJump;
        public float jumpCDRegainSpeed;
        public float knifeDamageMin;
        public float knifeDamagePercent;
        public float knifeDuration;
        public float knifeRadius;
        public float knifeRange;
        public float landingFrictionMultiplier;
        public float markEnemyTime;
        public float maxAirSpeed;
        public float mineCount;
        public float mineExplosionDelay;
        public float mineMaxDamage;
        public float mineMaxDamageDistance;
        public float mineMinDamage;
        public float mineMinDamageDistance;
        public float pickupAmmo;
        public int pickupHealth;
        public float regenerationAmount;
        public float regenerationCooldown;
        public float regenerationThreshold;
        public float regenerationTickTime;
        public float reloadOneByOne;
        public float seeAllyTraps;
        public float seeEnemyTraps;
        public float shockDecayTime;
        public float shockFrictionMultiplier;
        public float sniper;
        public float sniperSwayAmplitudeMultiplier;
        public float sniperSwayIncreaseSpeed;
        public float sniperSwayStabilizationSpeed;
        public float speedLimitBackward;
        public float speedLimitBackwardAim;
        public float speedLimitForward;
        public float speedLimitForwardAim;
        public float speedLimitSide;
        public float speedLimitSideAim;
        public float spreadADS;
        public float spreadDecayRate;
        public float spreadFireAdd;
        public float spreadMax;
        public float spreadMin;
        public float spreadMoveAddRate;
        public float viewKickCenterAccMagnitude;
        public float viewKickPitchLimit;
        public float viewKickReducedKickBullets;
        public float viewKickReducedKickPercent;
        public float viewKickVMaxX;
        public float viewKickVMaxY;
        public float viewKickVMinX;
        public float viewKickVMinY;
        public float viewKickYawLimit;
        public float weaponAmmoInClip;
        public float weaponAmmoInInventory;
        public float weaponArmourPenetration;
        public float weaponDamageArm;
        public float weaponDamageBody;
        public float weaponDamageHead;
        public float weaponDamageLeg;
        public float weaponDamageOnMaxDistance;
        public float weaponDamageOnMinDistance;
        public float weaponFireBurstInterval;
        public float weaponFireBurstLength;
        public float weaponFireRate;
        public float weaponHideDuration;
        public float weaponMaxDistance;
        public float weaponMinDistance;
        public float weaponReloadActualPercent;
        public float weaponReloadBeginDuration;
        public float weaponReloadCancelDuration;
        public float weaponReloadDuration;
        public float weaponReloadEndDuration;
        public float weaponReloadFullDuration;
        public float weaponShowDuration;
    }

    /// <summary>
    /// Its row index lines up with the MapRequiredPlayerLevel row at the same index.
    /// </summary>
    public struct Map : ES.IComponent
    {
        [Size(256)]
        public string name;
    }

    /// <summary>
    /// Rows pair with the map table by index.
    /// </summary>
    public struct MapRequiredPlayerLevel : ES.IComponent
    {
        /// <summary>
        /// Player level needed for the map at the same row index. For example, the third level row
        /// applies to the third map row.
        /// </summary>
        public int level;
    }
}
