/*
 * Resolves a weapon model description from the item name, loads the third-person model
 * asynchronously and builds the weapon under the character's root transform. ItemNameChanged
 * removes any current weapon, takes the description from the shared DescriptionPoolManager cache
 * or deserializes it from a Resources text asset, then calls Load. Load's async callback stores
 * the prefab, runs InitSound and starts the CreateAndAttachWeapon coroutine. That coroutine
 * discards the previous IK objects and weapon, instantiates the new one, waits for the root,
 * places it, creates effect and hand IK anchors and finally calls WeaponCreated. Subclasses steer
 * it through GetRootTransform, EnabledIk, UseDescriptionPositionAndRotation and
 * ApplyDefaultPosition.
 */
using System.Collections;
using GameClient.Audio;
using GameClient.IK;
using GameClient.Inventory.Weapons;
using GameClient.Loaders;
using GameClient.Managers;
using GameClient.Resources;
using UnityEngine;

namespace GameClient.Inventory.Loaders
{
    public class ThirdPersonWeaponLoader : WeaponLoader
    {
        protected HandsIKController ikController;
        protected WeaponIKController weaponIkController;
        protected GameObject ikLeftHand;
        protected GameObject ikRightHand;
        protected GameObject weaponModelPrefab;
        private bool ragdollEnabled;
        /// <summary>
        /// When set, CreateAndAttachWeapon waits until end of frame before building, but only if
        /// the local avatar ID is nonzero and the match is not in replay mode.
        /// </summary>
        public bool delayed;

        public override string WeaponShotEffectName
        {
            get { return Description.thirdPersonShotEffect.resourceName; }
        }

        protected override string GetResourceName()
        {
            // The same key is used for the pool lookup, the pool insert and the Resources path, so
            // all three must agree.
            return WeaponUtility.GetWeaponModelDescriptionName(ItemName);
        }

        protected override void OnDestroy()
        {
            if (Weapon != null)
            {
                Destroy(Weapon);
                Weapon = null;

                WeaponDestroyed();
            }
        }

        protected override void ItemNameChanged()
        {
            if (Weapon != null)
            {
                Destroy(Weapon);
                Weapon = null;

                WeaponDestroyed();
            }

            // A pool hit reuses the shared description object; a miss loads and deserializes the
            // text asset, and the result is cached further down.
            if (!DescriptionPoolManager.weaponDescriptions.ContainsKey(GetResourceName()))
            {
                var textAsset = UnityEngine.Resources.Load<TextAsset>(ResourceUtility.GetPathForResource(GetResourceName(), ResourceType.Weapon,
                    ResourceFormat.Description));

                // By this point the old weapon is already gone and Description keeps its previous
                // value, so nothing is rebuilt.
                if (textAsset == null)
                {
                    ClientMonitor.logger.Fatal(Common.Debug.LogTag.Resources, "failed to load description " + GetResourceName());
                    return;
                }

                Description = Common.Utility.DeserializeCustomObject<WeaponModelDescription>(textAsset.bytes, WeaponModelDescription.ExtraTypes);
            }
            else
            {
                Description = DescriptionPoolManager.weaponDescriptions[GetResourceName()];
            }
            if (Description == null)
            {
                var errMsg = "Could not deserialize WeaponModelDescription from file: \"" + GetResourceName() +
                             "\". Use \"Weapon Model Exporter\" for building valid WeaponModelDescription!";
                ClientMonitor.logger.Fatal(Common.Debug.LogTag.Weapon, errMsg);
                return;
            }

            // Only a freshly deserialized description reaches this Add, since a pool hit already
            // has the key; the check keeps the same key from being added twice.
            if (!DescriptionPoolManager.weaponDescriptions.ContainsKey(GetResourceName()))
            {
                DescriptionPoolManager.weaponDescriptions.Add(GetResourceName(), Description);
            }

            Load();
        }

        private void Load()
        {
            // An empty model name stops here, before any async request, so no weapon is built and
            // WeaponCreated is not called.
            if (string.IsNullOrEmpty(Description.thirdPersonWeaponModelResourceName))
            {
                var errMsg = "Could not find weapon model name in WeaponModelDescription! File: \"" + GetResourceName() +
                             "\". Use \"Weapon Model Exporter\" for building valid WeaponModelDescription!";

                ClientMonitor.logger.Fatal(Common.Debug.LogTag.Weapon, errMsg);
                return;
            }
            // The prefab must be stored before the coroutine starts, because the coroutine
            // instantiates it and then clears the reference.
            ResourceLoader.LoadAsync(ResourceUtility.GetPathForResource(Description.thirdPersonWeaponModelResourceName, ResourceType.WeaponLight, ResourceFormat.Model), (asset) =>
            {
                weaponModelPrefab = asset as GameObject;
                InitSound();

                StartCoroutine(CreateAndAttachWeapon());
            });
        }

        protected override void InitSound()
        {
            base.InitSound();
        }

        /// <summary>
        /// Returns null until a child named "Skin" exists; the coroutine keeps polling this until
        /// it is non-null.
        /// </summary>
        protected virtual Transform GetRootTransform()
        {
            return transform.Find("Skin");
        }

        protected virtual bool EnabledIk()
        {
            return true;
        }

        protected virtual bool UseDescriptionPositionAndRotation()
        {
            return true;
        }

        /// <summary>
        /// Expects Weapon to exist; the values are local, so they are relative to whatever parent
        /// the coroutine chose.
        /// </summary>
        public override void ApplyDefaultPosition()
        {
            var weaponTransform = Weapon.transform;

            weaponTransform.localPosition = Description.thirdPersonDefaultWeaponPos;
            weaponTransform.localRotation = Description.thirdPersonDefaultWeaponRot;
        }

        public override void SetRagdollEnabled(bool enabled)
        {
        }

        protected IEnumerator CreateAndAttachWeapon()
        {
            if (delayed && GameMatch.instance.localAvatarID != 0 && !GameMatch.instance.replayMode)
                yield return new WaitForEndOfFrame();

            // The IK components are added to the root, so they would pile up with every rebuild if
            // the old ones were not destroyed first.
            if (weaponIkController != null)
            {
                Destroy(weaponIkController);
                weaponIkController = null;
            }

            if (ikController != null)
            {
                Destroy(ikController);
                ikController = null;
            }
            
            if(ikLeftHand != null)
            {
                Destroy(ikLeftHand);
                ikLeftHand = null;
            }

            if(ikRightHand != null)
            {
                Destroy(ikRightHand);
                ikRightHand = null;
            }

            if (Weapon != null)
            {
                Destroy(Weapon);
                Weapon = null;

                WeaponDestroyed();
            }
            WeaponShotEffectTransform = null;

            Animator = null;
            // Spawned at the loader's world pose; the layer is set on the top object only, not on
            // its children.
            Weapon = Instantiate(weaponModelPrefab, transform.position, transform.rotation);
            Weapon.layer = 11;
            Weapon.name = "Weapon";

            // A second copy serves only as input to SkinnedMeshTools.AddSkinnedMeshTo for the new
            // weapon and is destroyed right after, leaving Weapon as the only instance.
            var anotherInstanceObject = Instantiate(weaponModelPrefab) as GameObject;
            SkinnedMeshTools.AddSkinnedMeshTo(anotherInstanceObject, Weapon.transform);
            Destroy(anotherInstanceObject);

            // Once used, the prefab reference is dropped, so another build needs a new Load.
            weaponModelPrefab = null;
            Weapon.SetActive(false);

            var root = GetRootTransform();
            // Polls every 0.03 s with no time limit while the weapon stays hidden.
            while (root == null)
            {
                yield return new WaitForSeconds(0.03f);
                root = GetRootTransform();
            }

            Weapon.SetActive(true);

            var weaponTransform = Weapon.transform;

            // A path that is not found falls back to the root itself; a null path leaves the
            // weapon unparented at its spawn pose.
            if (Description.thirdPersonWeaponTransformPath != null)
            {
                var parent = root.Find(Description.thirdPersonWeaponTransformPath);
                weaponTransform.parent = parent == null ? root : parent;
            }

            if (UseDescriptionPositionAndRotation())
            {
                weaponTransform.localPosition = Description.thirdPersonDefaultWeaponPos;
                weaponTransform.localRotation = Description.thirdPersonDefaultWeaponRot;
            }

            ragdollEnabled = false;
            Animator = null;

            // Runs whatever the hook above returned; the base version writes the same description
            // pose again, so the final placement is changed by overriding ApplyDefaultPosition.
            ApplyDefaultPosition();

            // The anchor child gets the description's local offset; if the path is not found,
            // WeaponShotEffectTransform stays null from the reset above.
            var effectTransform = Weapon.transform.Find(Description.thirdPersonShotEffect.transformPath);
			
			if (effectTransform != null)
			{
                WeaponShotEffectTransform = new GameObject("Shot Effect").transform;
                WeaponShotEffectTransform.parent = effectTransform;
                WeaponShotEffectTransform.localPosition = Description.thirdPersonShotEffect.position;
                WeaponShotEffectTransform.localRotation = Description.thirdPersonShotEffect.rotation;
			}
			
			// Same scheme for the shell anchor, except that WeaponShellEffectTransform is never
			// reset, so a missing path leaves its earlier value.
			var shellTransform = Weapon.transform.Find(Description.thirdPersonShell.transformPath);
			if (shellTransform != null)
			{
				WeaponShellEffectTransform = new GameObject("Shell Effect").transform;
				WeaponShellEffectTransform.parent = shellTransform;
				WeaponShellEffectTransform.localPosition = Description.thirdPersonShell.position;
				WeaponShellEffectTransform.localRotation = Description.thirdPersonShell.rotation;
			}

            // IK is wired only when the hook allows it and the description enables at least one
            // hand. Both controllers go on the root and are linked to each other and to this
            // loader. Each hand target is a child of the named weapon bone with the description
            // offset; a bone that is not found leaves that hand unset.
            if (EnabledIk())
            {
                if (Description.enableLeftHandIk || Description.enableRightHandIk)
                {
                    ikController = root.gameObject.AddComponent<HandsIKController>();
                    weaponIkController = root.gameObject.AddComponent<WeaponIKController>();
                    weaponIkController.handsIkController = ikController;
                    weaponIkController.weaponLoader = this;

                    if (Description.enableLeftHandIk)
                    {
                        var leftHand = Weapon.transform.Find(Description.leftHandTransformPath);
                        if (leftHand != null)
                        {
                            ikLeftHand = new GameObject("Left Hand IK");
                            ikLeftHand.transform.SetParent(leftHand);
                            ikLeftHand.transform.localPosition = Description.leftHandPos;
                            ikLeftHand.transform.localRotation = Description.leftHandRot;
                            ikController.leftHand = ikLeftHand.transform;
                        }

                    }

                    if (Description.enableRightHandIk)
                    {
                        var rightHand = Weapon.transform.Find(Description.rightHandTransformPath);
                        if (rightHand != null)
                        {
                            ikRightHand = new GameObject("Right Hand IK");
                            ikRightHand.transform.SetParent(rightHand);
                            ikRightHand.transform.localPosition = Description.rightHandPos;
                            ikRightHand.transform.localRotation = Description.rightHandRot;
                            ikController.rightHand = ikRightHand.transform;
                        }
                    }
                }
            }

            // Shot audio is parented to the weapon and routed to the third-person shooting mixer
            // group. WeaponCreated comes last, after the weapon, anchors and IK are in place.
            ShotAudioEvent = new AudioEvent3DParent(new MultipleAudioHandle(ShotAudioClip, MixerGroupManager.GetThirdPersonGroup(MixerGroupManager.Group.Shooting)), Weapon);
            WeaponType = Description.weaponType;
            WeaponCreated();
        }
    }
}
