/*
 * Declares a field attribute carrying a ulong min and max, and a struct that hands out increasing
 * ids from a given start.
 */
using System;

namespace ES
{
    [System.AttributeUsage(System.AttributeTargets.Field, AllowMultiple = false)]
    public class RangeAttribute : System.Attribute
    {
        public readonly ulong min;
        public readonly ulong max;

        public RangeAttribute(ulong min, ulong max)
        {
            this.min = min;
            this.max = max;
        }
    }

    public struct EIDRange
    {
        public ulong nextID;

        public EIDRange(ulong min)
        {
            nextID = min;
        }

        /// <summary>
        /// Returns the current id, then advances it, so the first call yields the constructor's
        /// min.
        /// </summary>
        public ulong Next()
        {
            return nextID++;
        }

        public void UnpackJSON(string str)
        {
            nextID = ulong.Parse(str);
        }
    }
}
