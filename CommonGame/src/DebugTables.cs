/*
 * Holds debug tables for shot rays and hit boxes, with their entity ID range, plus a hook for
 * running debug-view code.
 */
using System.Diagnostics;
using BEPUutilities;
using Common.Debug;
using ES;

namespace Common.Game
{
    public class DebugTables : TableSet<DebugTables> 
    {
        [Range(1, ulong.MaxValue)]
        public EIDRange entity;

        public Table<ShotRay> shot;
        public Table<HitBox> hitbox;


        /// <summary>
        /// Calls to this method are omitted wherever the AUTOSERVER symbol is not defined.
        /// </summary>
        [Conditional ("AUTOSERVER")]
        public static void DebugViewCall(System.Action func)
        {
            func();
        }
    }
}
