/*
 * Loads an animated skin synchronously and places it as a child named "Skin" under this loader. It
 * strips CharacterJoints from the skin, records the GameObjects of its colliders for ragdoll layer
 * switching, calls the SkinInstanceCreated hook and resets the Animator. Changing RagdollEnabled
 * re-applies the layers to the recorded objects.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GameClient.Inventory.Loaders
{
	public class SkinAnimationLoader : ItemLoader
	{
		private bool ragdollEnabled;
        public bool skipUiMode = true;

        public bool applyRootMotion;

        protected GameObject skinInstance;

		private List<GameObject> rigidBodies = new List<GameObject>();

		#region Properties

		public bool RagdollEnabled
		{
			get
			{
				return ragdollEnabled;
			}

			set
			{
				// The setter acts only on an actual change.
				if (ragdollEnabled == value)
				{
					return;
				}

				ragdollEnabled = value;

				SetRagdollEnabled();
			}
		}

		public Animator Animator { get; protected set; }

		#endregion

		#region Loader
		protected override void OnDestroy()
		{
			//unused for moment
		}

		protected virtual void SetRagdollEnabled()
		{
			foreach (GameObject go in rigidBodies)
			{
				// The recorded objects go to layer 13 with the ragdoll on and to layer 12 with it
				// off.
				go.layer = (ragdollEnabled) ? 13 : 12;
			}
		}

		protected override void ItemNameChanged()
		{
			Object skinRes = UnityEngine.Resources.Load(Resources.ResourceUtility.GetPathForResource(GetResourceName(), Resources.ResourceType.Skin, Resources.ResourceFormat.Animation));

			// The old skin is destroyed and its list cleared before the new resource is checked,
			// so a failed load leaves no skin.
			if (skinInstance != null)
			{
					Destroy(skinInstance);
					rigidBodies.Clear();
			}

            if (skinRes == null)
            {
                string message = "Could not instantiate skin animation! File: \"" + GetResourceName();
                ClientMonitor.logger.Fatal(Common.Debug.LogTag.Inventory, message);
				Debug.LogError(message);
                return;
            }

            skinInstance = Instantiate(skinRes) as GameObject;
			// SkinModelLoader and ThirdPersonHatLoader find the skin by this name through
			// transform.Find("Skin").
			skinInstance.name = "Skin";
			skinInstance.transform.SetParent(transform, false);

			// The skin prefab must carry an Animator on its root; otherwise the next line throws.
			Animator = skinInstance.GetComponent<Animator>();
            Animator.applyRootMotion = applyRootMotion;

			skinInstance.transform.localPosition = Vector3.zero;
			skinInstance.transform.localRotation = Quaternion.identity;

			foreach (CharacterJoint cJoint in Utility.FindObjectsOfType<CharacterJoint>(skinInstance.transform))
			{
				Destroy(cJoint);
			}

			foreach (Collider c in Utility.FindObjectsOfType<Collider>(skinInstance.transform))
			{
				rigidBodies.Add(c.gameObject);
			}

			// The hook runs after the colliders are recorded and before the layers are applied and
			// the animator is reset.
			SkinInstanceCreated();

			SetRagdollEnabled();

			ResetAnimator();
		}
		#endregion

		public void ResetAnimator()
		{
			if (Animator != null)
			{
				Animator.enabled = true;

				Animator.cullingMode = AnimatorCullingMode.CullUpdateTransforms;
				Animator.Rebind();

                // When skipUiMode is set and the controller has a "ui" parameter, it is set to
                // false and Update(0) makes the change take effect at once.
                if (skipUiMode == true && Utility.ContainsParameter(Animator, "ui"))
                {
                    Animator.SetBool("ui", false);
                    Animator.Update(0.0f);
                }
            }
		}

		protected virtual void SkinInstanceCreated()
		{
			//unused for moment
		}
	}
}
