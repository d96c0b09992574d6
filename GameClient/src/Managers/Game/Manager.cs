/*
 * Base for per-match managers: holds the owning match, a name and an empty per-frame hook.
 */
namespace GameClient.Managers.Game {
    public abstract class Manager {
        public readonly GameMatch gameMatch;
        public string name;

        protected Manager(GameMatch gameMatch) {
            this.gameMatch = gameMatch;
        }

        public virtual void FrameUpdate() { }
    }
}
