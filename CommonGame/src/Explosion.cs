/*
 * Describes one explosion as a component: who caused it, where it happened, which item caused it,
 * and its damage and distance bounds.
 */
using BEPUutilities;
using ES;

namespace Common.Game
{
    public class Explosion : IComponent
    {
        public ulong culpritAvatar;
        public ulong culpritClient;
        public Vector3 position;
        public float minDamage;
        public float maxDamage;
        public float minDamageDistance;
        public float maxDamageDistance;
        public ulong itemId;
    }
}
