/*
 * Pairs an array of planes with a BEPU bounding box.
 */
using BEPUutilities;

namespace Common.Game.Physics {

    public struct Brush {

        public Plane[] planes;
        public BoundingBox aabb;

    } // Brush

} // Common.Game.Physics
