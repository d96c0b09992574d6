/*
 * Physics description of a mannequin: pose, size and type.
 */
using BEPUutilities;
using ES;

namespace Common.Game.Physics
{
    public struct MannequinDesc : IComponent
    {
        public Vector3      position;
        public Quaternion   rotation;
        public Vector3      size;
        public MannequinType type;

        /// <summary>
        /// Adds the type's enum value to 6,000,000,000; for example, value 2 gives 6000000002.
        /// </summary>
        public static ulong GetID(MannequinType type)
        {
            return 6000000000 + (ulong)type;
        }
    }
}
