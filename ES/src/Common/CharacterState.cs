namespace Common
{
    /// <summary>
    /// Movement, body, aim and ground state of an avatar. Zero in every enum is the resting state,
    /// so a default CharacterState stands idle on the ground without aiming.
    /// </summary>
    public struct CharacterState : ES.IComponent
    {
        public enum Aim
        {
            Hip,
            Aim
        }

        public enum Body
        {
            Stand,
            Crouch
        }

        public enum Move
        {
            Idle,
            Walk,
            Run,

            /// <summary>
            /// Other spelling of Idle, kept because Account.cs (CardMoveState default) uses it.
            /// </summary>
            Stop = Idle
        }

        /// <summary>
        /// on: on the ground; off: in the air; just: landed this tick (becomes on next tick).
        /// </summary>
        public enum Ground
        {
            on,
            off,
            just
        }

        public enum AirReason
        {
            none,
            jump,
            fall
        }

        public enum Breath
        {
            Normal,
            Holding,
            Exhausted,
            Recovering
        }

        public enum State
        {
            Jump,
            Sprint
        }

        public Aim aim;

        public Body body;

        public Move move;

        public Ground ground;

        /// <summary>
        /// Why the avatar left the ground; none while on it.
        /// </summary>
        public AirReason whyInAir;

        public Breath breath;

        public bool holdBreathTrigger;

        public bool runTrigger;
    }
}
