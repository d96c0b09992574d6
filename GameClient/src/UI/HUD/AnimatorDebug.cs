using UnityEngine;
using System.Collections.Generic;

namespace GameClient.UI.HUD
{

	/// <summary>
	/// Animator debug.
	/// </summary>
	[RequireComponent(typeof(Animator))]
	public class AnimatorDebug : MonoBehaviour
	{
		/// <summary>
		/// Legs, Body and Full are test characters with a held weapon; Zombie gets the zombie skin
		/// and running walk.
		/// </summary>
		public Type type;

		private Animator animator;
		private Transform leftHand;
		private float distance;
		private int s; // spiral

		private void Awake()
		{
			animator = GetComponent<Animator>();
			// Relies on enum order: every type declared before Zombie is a humanoid.
			if (type<Type.Zombie)
			{
				// make sure 3rd person mode
				animator.SetBool("ui", false);
				// make sure opt of idle
				animator.SetFloat("Vertical", Random.Range(-3f, +3f));
				animator.SetFloat("Horizontal", Random.Range(-3f, +3f));
				animator.SetBool("IsMoving", true);
				// make sure handkeep is on
				animator.SetBool("ShowWeapon", true);
			}

			if (type==Type.Zombie)
			{
				AttachSkin("content/skin/model/zombie_gia");
			}
			else
			{
				// Needs an object named "Dummy" in the scene; its transform is the left-hand IK
				// target.
				leftHand = GameObject.Find("Dummy").transform; // our target dummy

				if (type == Type.Full)
				{
					AttachSkin("content/clothes/model/mcset_military_torso");
					AttachSkin("content/clothes/model/mcset_military_legs");
				}
				else if (type == Type.Legs)
				{
					AttachSkin("content/clothes/model/mcset_military_legs");
				}
				else
				{
					AttachSkin("content/clothes/model/mcset_military_torso");
				}
			}

			// 1/x (meters) along x+z, to make sure we don't step at same place
			s = (int)Random.Range(0f, 3f);
			distance = Random.Range(0f, 6f);

			if (type==Type.Zombie)
			{
				animator.Rebind();
				// Rebind and a one-second update put the zombie animator into its initial state
				// before the trigger is set.
				animator.Update(1);
				animator.SetTrigger("reset");
				animator.SetBool("walk", true); // it's BOOL not trigger
				animator.SetFloat("walk_modifier", 4f); // we're running quite fast
			}
        }

        
        private void OnAnimatorIK(int layerIndex)
		{
			if (type==Type.Full || type==Type.Body)
			{
				animator.SetIKPositionWeight(AvatarIKGoal.LeftHand, 1);
				animator.SetIKRotationWeight(AvatarIKGoal.LeftHand, 1);
				animator.SetIKPosition(AvatarIKGoal.LeftHand, leftHand.position);
				animator.SetIKRotation(AvatarIKGoal.LeftHand, leftHand.rotation);
			}
		}

        // add skinned mesh asset from resources
        private void AttachSkin(string mesh)
        {
            var parent = gameObject.transform;

            var root = Instantiate(UnityEngine.Resources.Load(mesh), parent.position, parent.rotation) as GameObject;
            root.SetActive(false);
            root.SetActive(true);

            GameObject temp = root;
            List<GameObject> meshes = SkinnedMeshTools.AddSkinnedMeshTo(root, parent);
            if (meshes.Count > 0)
            {
                // Skinned meshes are reparented under the first one; the instantiated source
                // object is then destroyed.
                root = meshes[0];
                for (int i = 1; i < meshes.Count; i++)
                    meshes[i].transform.parent = root.transform;
            }
            else throw new System.Exception("Invalid skin model!");
            Destroy(temp);

        }
        private void Update()
		{
			// Keep our fictive guy moving on spiral
			// Step size.
			float step = 5.0f * Time.deltaTime;
			
			if (distance>6) // spiral can be different for every one
			{
				distance = 0;
				s+=1;
				if (s>3) s=0;
			}
			
			Vector3 pos = transform.position;
			switch(s)
			{
			case 0: pos.x += step; break;
			case 1: pos.z += step; break;
			case 2: pos.x -= step; break;
			default: pos.z -= step; break;
			}
			
			// Move transform in current direction.
			transform.position = pos;
			
			// keep record of how long we've moved in this direction
			distance += step;
		}

		// identification of modes
		public enum Type {Legs=0, Body, Full, Zombie};
	}
}
