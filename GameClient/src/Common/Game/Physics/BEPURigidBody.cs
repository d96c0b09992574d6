/*
 * Unity component that holds only a mass value, defaulting to one.
 */
using UnityEngine;
using Common.Game.Physics;
using BEPUphysics.Entities;

namespace Common.Game.Physics
{
	public class BEPURigidBody : MonoBehaviour {

		public float mass = 1;

		public BEPURigidBody()
		{
		}
	}
}
