/*
 * Groups clip nodes and planes with first and last clip node indices.
 */
namespace Common.Game.Physics {

    public struct Hull {

        public ClipNode[] clipnodes;
        public Plane[] planes;
        public int firstclipnode;
        public int lastclipnode;

    } // Hull

} // Common.Game.Physics
