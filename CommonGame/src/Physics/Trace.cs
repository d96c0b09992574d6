/*
 * Plain value struct grouping two BEPU vectors, a float and two flags.
 */
using BEPUutilities;

namespace Common.Game.Physics
{
    public struct Trace
    {
        public Vector3 normal;
        public Vector3 endPos;
        public float fraction;
        public bool allsolid;
        public bool startsolid;
    }
}
