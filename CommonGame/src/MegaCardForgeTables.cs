using ES;
using BEPUutilities;

namespace Common.Game
{
    /// <summary>
    /// Holds the parameter sets used by mega cards.
    /// </summary>
    public class MegaCardForgeTables :   TableSet<MegaCardForgeTables>
    {
        // id of the parameter set
        public Table<MegaCardParameter> megaCardParameter;

    }
}
