/*
 * Holds a plane number and an int array of children for a clip node.
 */
namespace Common.Game.Physics {

    public struct ClipNode {

        public int planenum;
        public int[] children;

    } // ClipNode

} // Common.Game.Physics
