/*
 * Groups the tables of card data, card state and character sheet parameters into one table set,
 * alongside an entity ID range limited to values from 1 up to the largest unsigned 64-bit value.
 */
using ES;

namespace Common
{
    public class CardTables : TableSet<CardTables>
    {
        public Table<Card> card;
        public Table<ModifierValue> modifierValue;
        [DontPack] public Table<MegaCardPiece> megaCardPiece;
        [Range(1, ulong.MaxValue)] public EIDRange megaCardEntity;
        public Table<CardMoveState> cardMoveState;
        public Table<CardBodyState> cardBodyState;
        public Table<CardAimState> cardAimState;
        public Table<CardWeaponLevel> cardWeaponLevel;

        public Table<CharacterSheetParams> baseCharacterSheetParams;
        public Table<BaseCharacterSheetName> baseCharacterSheetName;
        public Table<CharSheetParamName> charSheetParamName;
        public Table<CharSheetParamOperator> charSheetParamOperator;

    }
}
