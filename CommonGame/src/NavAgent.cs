/*
 * Holds a navigation agent's desired and current velocity, position, destination, path length and
 * max speed, with agent and target states and flags for off-mesh, unreachable and suspended.
 */
using ES;
using BEPUutilities;

namespace Common.Game {

	public struct NavAgent : IComponent {

		public Vector3 desiredVelocity;
		public NavAgentState state;
		public NavAgentTargetState targetState;
		public bool isOffMesh;
		public bool cantReach;
		public float pathLength;
		public Vector3 velocity;
		public Vector3 position;
		public Vector3 destination;
		public bool suspend;
		public float maxSpeed;

		/// <summary>
		/// Members take implicit values 0, 1 and 2 in declaration order.
		/// </summary>
		public enum NavAgentState {

			DT_CROWDAGENT_STATE_INVALID,
			DT_CROWDAGENT_STATE_WALKING,
			DT_CROWDAGENT_STATE_OFFMESH

		};

		/// <summary>
		/// Only NONE is given a value (0); the rest count up from it, so VELOCITY is 6.
		/// </summary>
		public enum NavAgentTargetState {

			DT_CROWDAGENT_TARGET_NONE = 0,
			DT_CROWDAGENT_TARGET_FAILED,
			DT_CROWDAGENT_TARGET_VALID,
			DT_CROWDAGENT_TARGET_REQUESTING,
			DT_CROWDAGENT_TARGET_WAITING_FOR_QUEUE,
			DT_CROWDAGENT_TARGET_WAITING_FOR_PATH,
			DT_CROWDAGENT_TARGET_VELOCITY

		};

	}

}
