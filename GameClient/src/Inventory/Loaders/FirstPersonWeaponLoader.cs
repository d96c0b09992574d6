/*
 * Builds the local player's first-person weapon and hands. Setting ItemName clears the old weapon,
 * then resolves the weapon model description from the shared pool or from Resources, caching it in
 * the pool. Load then starts async loads of the model and animation prefabs. CreateWeapon polls
 * until both have arrived, instantiates the animation prefab as Weapon, and grafts the model's
 * skinned meshes onto it. It then parents the weapon under the camera's sway object, sets up
 * animator layers and shot audio, and raises the created event. Setting HandsName loads a hands
 * prefab, and CreateHands merges it into the weapon once both exist. The prefab fields are shared
 * by the callbacks and coroutines; null means "not loaded yet", and they are nulled again once
 * consumed.
 */
using System;
using System.Collections;
using Common.Debug;
using Common.Game;
using GameClient.Inventory.Controllers;
using GameClient.Managers;
using GameClient.Audio;
using GameClient.Inventory.Weapons;
using GameClient.Loaders;
using GameClient.Pools;
using GameClient.Player;
using GameClient.Resources;
using GameClient.UI.HUD;
using UnityEngine;

namespace GameClient.Inventory.Loaders
{
    public class FirstPersonWeaponLoader : WeaponLoader
    {
        public override string WeaponShotEffectName {
            // The in-aim effect is used as soon as aiming progress is nonzero, even partway. The
            // normal effect is used when there is no aiming row or progress is exactly 0.
            get {
                GameStateTables tables = GameMatch.instance.gamestate.tables;
                ulong avatarID = GameMatch.instance.localAvatarID;
                if (!tables.aiming.Exists(avatarID))
                    return Description.firstPersonShotEffect.resourceName;
                var aiming = tables.aiming.GetCopy(avatarID);
                if (aiming.normalizedTime.Equals(0))
                    return Description.firstPersonShotEffect.resourceName;
                return Description.firstPersonInAimShotEffect;
            }
        }

        private string handsName;
        protected GameObject hands;
        protected GameObject weaponModelPrefab;
        protected GameObject weaponAnimationPrefab;
        protected GameObject handsModelPrefab;
        /// <summary>
        /// hands resource name
        /// </summary>
        public string HandsName {
            get {
                return handsName;
            }
            // A different value drops the current hands prefab and starts loading the new one.
            set {
                if (handsName == value) {
                    return;
                }
                handsName = value;
                HandsNameChanged();
            }
        }

        public override void SetRagdollEnabled(bool enabled)
        {

        }

        public override void ApplyDefaultPosition()
        {
        }

        protected override string GetResourceName()
        {
            // The resource name is derived from ItemName through WeaponUtility rather than taken
            // verbatim as in ItemLoader.
            return WeaponUtility.GetWeaponModelDescriptionName(ItemName);
        }

        private FirstPersonCameraWithWeaponCamera GetFirstPersonCameraWithWeaponCameraComponent()
        {
            return GetComponent<FirstPersonCameraWithWeaponCamera>();
        }

        /// <summary>
        /// The weapon, hands and coroutines are cleared first, so they are gone even if the new
        /// description fails to load.
        /// </summary>
        protected override void ItemNameChanged() {
            const LogTag tag = LogTag.Client | LogTag.Inventory | LogTag.LOG_ERROR;

            // Clear also nulls Description, so every failed return below leaves the loader without
            // a description.
            Clear();

            if (DescriptionPoolManager.weaponDescriptions.ContainsKey(GetResourceName()) == false) {
                TextAsset asset = UnityEngine.Resources.Load<TextAsset>(ResourceUtility.GetPathForResource(GetResourceName(), ResourceType.Weapon, ResourceFormat.Description));
                if (asset == null) {
                    ClientMonitor.logger.Fatal(LogTag.Resources, "failed to load description " + GetResourceName(), 0UL);
                    return;
                }
                Description = Common.Utility.DeserializeCustomObject<WeaponModelDescription>(asset.bytes, WeaponModelDescription.ExtraTypes);
            } else {
                Description = DescriptionPoolManager.weaponDescriptions[GetResourceName()];
            }
            
            // A null deserialization result returns here, before the pool add, so it is never
            // cached.
            if (Description == null) {
                string logMessage = string.Format("Could not deserialize WeaponModelDescription from file: \"{0}\". Use \"Weapon Model Exporter\" for building valid WeaponModelDescription!", GetResourceName());
                ClientMonitor.logger.Fatal(tag, logMessage, 0UL);
                return;
            }

            // A description loaded from Resources is added to the pool here, and later loaders of
            // the same weapon reuse that instance.
            if (DescriptionPoolManager.weaponDescriptions.ContainsKey(GetResourceName()) == false) {
                DescriptionPoolManager.weaponDescriptions.Add(GetResourceName(), Description);
            }

            Load();
        }

        /// <summary>
        /// Subclasses returning false skip waiting for the camera component and leave Weapon
        /// unparented.
        /// </summary>
        protected virtual bool MustAttachWeapon() {
            return true;
        }

        /// <summary>
        /// The base destroys Weapon and raises the destroyed event. Stopping coroutines here keeps
        /// a pending CreateWeapon or CreateHands from building from prefabs about to be discarded.
        /// </summary>
        protected override void Clear() {
            base.Clear();
            
            StopAllCoroutines();

            if (hands != null) {
                Destroy(hands);
                hands = null;
            }
            weaponModelPrefab = null;
            weaponAnimationPrefab = null;
            handsModelPrefab = null;
        }

        protected override void OnDestroy() {
            Clear();
        }

        private void HandsNameChanged() {
            const LogTag tag = LogTag.Client | LogTag.Inventory | LogTag.LOG_ERROR;
            // Nulling the prefab makes CreateHands wait for the new load. The callback starts
            // CreateHands itself, which then waits until Weapon exists.
            handsModelPrefab = null;
            ResourceLoader.LoadAsync(ResourceUtility.GetPathForResource(handsName, ResourceType.Hands, ResourceFormat.Model), delegate(UnityEngine.Object asset) {
                handsModelPrefab = asset as GameObject;
                if (handsModelPrefab == null) {
                    string logMessage = string.Format("Could not load hands model! File: \"{0}\". Use \"Asset Exporter\" for building valid AssetBundle!", GetResourceName());
                    ClientMonitor.logger.Fatal(tag, logMessage, 0UL);
                    return;
                }
                StartCoroutine(CreateHands());
            });
        }

        /// <summary>
        /// The two loads are independent and can finish in either order. Only the model callback
        /// starts CreateWeapon, which then polls for the animation prefab. If the animation fails
        /// or is rejected, that prefab stays null and CreateWeapon keeps waiting.
        /// </summary>
        private void Load() {
            const LogTag tag = LogTag.Client | LogTag.Inventory | LogTag.LOG_ERROR;

            StopAllCoroutines();
            
            if (string.IsNullOrEmpty(Description.firstPersonWeaponModelResourceName)) {
                string logMessage = string.Format("Could not find weapon model name in WeaponModelDescription! File: \"{0}\". Use \"Weapon Model Exporter\" for building valid WeaponModelDescription!", GetResourceName());
                ClientMonitor.logger.Fatal(tag, logMessage, 0UL);
                return;
            }
            
            if (string.IsNullOrEmpty(Description.firstPersonWeaponAnimationResourceName)) {
                string logMessage = string.Format("Could not find weapon animation name in WeaponModelDescription! File: \"{0}\". Use \"Weapon Model Exporter\" for building valid WeaponModelDescription!", GetResourceName());
                ClientMonitor.logger.Fatal(tag, logMessage, 0UL);
                Debug.LogError(logMessage);
                return;
            }

            ResourceLoader.LoadAsync(ResourceUtility.GetPathForResource(Description.firstPersonWeaponModelResourceName, ResourceType.Weapon, ResourceFormat.Model), asset =>
            {
                weaponModelPrefab = asset as GameObject;
                if (weaponModelPrefab == null)
                {
                    string logMessage = string.Format("Could not load weapon model! File: \"{0}\". Use \"Asset Exporter\" for building valid AssetBundle!", Description.firstPersonWeaponModelResourceName);
                    ClientMonitor.logger.Fatal(tag, logMessage, 0UL);
                    Debug.LogError(logMessage);
                    return;
                }
                // Sounds are set up before the weapon is built, so soundEvents is filled before
                // WeaponCreated attaches the WeaponAudioController that indexes it.
                InitSound();
                StartCoroutine(CreateWeapon());
            });
            
            ResourceLoader.LoadAsync(ResourceUtility.GetPathForResource(Description.firstPersonWeaponAnimationResourceName, ResourceType.Weapon, ResourceFormat.Animation), asset =>
            {
                weaponAnimationPrefab = asset as GameObject;
                if (weaponAnimationPrefab == null)
                {
                    string logMessage = string.Format("Could not load weapon animation! File: \"{0}\". Use \"Asset Exporter\" for building valid AssetBundle!", Description.firstPersonWeaponAnimationResourceName);
                    ClientMonitor.logger.Fatal(tag, logMessage, 0UL);
                    return;
                }
                // A prefab without a WeaponAnimation component is discarded, so CreateWeapon never
                // uses it.
                if (weaponAnimationPrefab.GetComponent<WeaponAnimation>() == null) {
                    weaponAnimationPrefab = null;
                    string logMessage = string.Format("Could not find weapon animation component! File: \"{0}\". Use \"Asset Exporter\" for building valid AssetBundle!", Description.firstPersonWeaponAnimationResourceName);
                    ClientMonitor.logger.Fatal(tag, logMessage, 0UL);
                    return;
                }
            });
        }

        /// <summary>
        /// This wraps each clip from the base setup in its own 3D event on the first-person
        /// Reloading mixer group. Indices match the description's sound events.
        /// </summary>
        protected override void InitSound()
        {
            base.InitSound();
            soundEvents = new AudioEvent[soundEventClips.Length];
            for (int i = 0; i < soundEventClips.Length; ++i)
            {
                soundEvents[i] = new AudioEvent3DListener(new SingleAudioHandle(soundEventClips[i], MixerGroupManager.GetFirstPersonGroup(MixerGroupManager.Group.Reloading)));
            }
        }

        protected IEnumerator CreateWeapon() {
            const LogTag tag = LogTag.Client | LogTag.Inventory | LogTag.LOG_ERROR;

            // Ждем пока загрузятся анимации и модель оружия.
            while (weaponAnimationPrefab == null || weaponModelPrefab == null) {
                yield return new WaitForSeconds(0.03f);
            }

            // An existing weapon is replaced, and the destroyed event fires before the new one is
            // built.
            if (Weapon != null)
            {
                Destroy(Weapon);
                Weapon = null;
                WeaponDestroyed();
            }
            
            // Resetting the flag lets CalculateModAimPosition recompute for the new weapon.
            // Animator stays null until the end, which keeps CameraAimController idle meanwhile.
            calculatedModAimPosition = false;
            WeaponShotEffectTransform = null;
            Animator = null;

            // Создаем оружие из анимации
            Weapon = Instantiate(weaponAnimationPrefab, Vector3.zero, Quaternion.identity) as GameObject;
            if (Weapon == null) {
                ClientMonitor.logger.Fatal(tag, "Could not instantiate weapon animation! Use \"Asset Exporter\" for building valid AssetBundle!", 0UL);
                Debug.LogError("Could not instantiate weapon animation! Use \"Asset Exporter\" for building valid AssetBundle!");
                yield break;
            }
            Weapon.name = "Weapon";

            // The shot anchor is a new child placed at the description's local offset under the
            // found transform. If the path is not found, WeaponShotEffectTransform stays null.
            var firstPersonShotEffectTransform = Weapon.transform.Find(Description.firstPersonShotEffect.transformPath);
            if (firstPersonShotEffectTransform != null) {
                WeaponShotEffectTransform = new GameObject("Shot Effect").transform;
                WeaponShotEffectTransform.parent = firstPersonShotEffectTransform;
                WeaponShotEffectTransform.localPosition = Description.firstPersonShotEffect.position;
                WeaponShotEffectTransform.localRotation = Description.firstPersonShotEffect.rotation;
            }

            var firstPersonShellEjectorTransform = Weapon.transform.Find(Description.firstPersonShell.transformPath);
            if (firstPersonShellEjectorTransform != null) {
                WeaponShellEffectTransform = new GameObject("Shell Effect").transform;
                // With worldPositionStays set to false, the local pose below is taken relative to
                // the ejector.
                WeaponShellEffectTransform.SetParent(firstPersonShellEjectorTransform, false);
                WeaponShellEffectTransform.localPosition = Description.firstPersonShell.position;
                WeaponShellEffectTransform.localRotation = Description.firstPersonShell.rotation;
            }
            // The weapon stays inactive while meshes, layers and parenting are set up, and is
            // activated again only after being attached.
            Weapon.SetActive(false);

            // Создаем модель оружия для анимации
            GameObject weaponModel = Instantiate(weaponModelPrefab) as GameObject;
            // The model's skinned meshes are moved onto the weapon hierarchy, after which the
            // temporary model instance is no longer needed.
            SkinnedMeshTools.AddSkinnedMeshTo(weaponModel, Weapon.transform);
            Destroy(weaponModel);
            
            Utility.SetLayerRecursively(Weapon, LayerMask.NameToLayer("Weapon"));

            // The prefabs are consumed; a later build waits for fresh loads.
            weaponModelPrefab = null;
            weaponAnimationPrefab = null;

            if (MustAttachWeapon()) {
                var firstPersonCameraWithWeaponCamera = GetFirstPersonCameraWithWeaponCameraComponent();
                // The camera component may be added after this loader, so this polls for it every
                // 0.03 s.
                while (firstPersonCameraWithWeaponCamera == null) {
                    yield return new WaitForSeconds(0.03f);
                    firstPersonCameraWithWeaponCamera = GetFirstPersonCameraWithWeaponCameraComponent();
                }
                Weapon.transform.parent = firstPersonCameraWithWeaponCamera.WeaponSwayObject.transform;
            }

            Weapon.SetActive(true);

            int baseLayer;
            int reloadLayer;
            int shotLayer;
            WeaponUtility.InitializeWeaponAnimator(Weapon, out baseLayer, out reloadLayer, out shotLayer);

            BaseLayerIndex = baseLayer;
            ReloadLayerIndex = reloadLayer;
            ShotLayerIndex = shotLayer;

            // Animator is set only after the layer indices, so anything gated on Animator sees
            // valid indices.
            Animator = Weapon.GetComponent<Animator>();

            ShotAudioEvent = new AudioEvent3DListener(new MultipleAudioHandle(ShotAudioClip, MixerGroupManager.GetFirstPersonGroup(MixerGroupManager.Group.Shooting)));

            WeaponCreated();

            if (string.IsNullOrEmpty(HandsName) == false) {
                // Hands whose prefab was consumed by an earlier build are reloaded. CreateHands
                // waits for the prefab either way.
                if (handsModelPrefab == null) {
                    HandsNameChanged();
                }
                StartCoroutine(CreateHands());
            }
        }

        protected IEnumerator CreateHands() {
            const LogTag tag = LogTag.Client | LogTag.Inventory | LogTag.LOG_ERROR;

            // This needs both a built weapon and a loaded hands prefab, so it works in whichever
            // order the weapon and the hands finish loading.
            while (Weapon == null || handsModelPrefab == null) {
                yield return new WaitForSeconds(0.03f);
            }

            // Earlier hands are removed before the new ones are merged in.
            if (hands != null) {
                Destroy(hands);
                hands = null;
            }

            GameObject handsInstance = Instantiate(handsModelPrefab, Vector3.zero, Quaternion.identity) as GameObject;
            if (handsInstance == null) {
                ClientMonitor.logger.Fatal(tag, "Could not instantiate hands model! Use \"Asset Exporter\" for building valid AssetBundle!", 0UL);
                Debug.LogError("Could not instantiate hands model! Use \"Asset Exporter\" for building valid AssetBundle!");
                yield break;
            }
            handsInstance.name = "Hands";

            // Создаем модель onhands для анимации
            var handsMeshes = SkinnedMeshTools.AddSkinnedMeshTo(handsInstance, Weapon.transform);
            // The first merged mesh holds the others, so destroying hands removes them all.
            hands = handsMeshes.Count > 0 ? handsMeshes[0] : null;
            // With no merged meshes, hands is null and this loop does not run.
            for (int i = 1; i < handsMeshes.Count; i++)
                handsMeshes[i].transform.parent = hands.transform;
            Destroy(handsInstance);
            
            Utility.SetLayerRecursively(Weapon, LayerMask.NameToLayer("Weapon"));

            // Чтобы руки не торчали наружу или прятались в стену
            Renderer[] renderers = Weapon.GetComponentsInChildren<Renderer>();
            // The loop covers every renderer under Weapon, not only the hands. Renderer.materials
            // returns per-renderer copies, so the shared material assets are left unchanged.
            foreach (Renderer re in renderers) {
                foreach (Material mat in re.materials)
                    mat.renderQueue = 1000;
            }

            // Clearing the prefab marks it consumed, so rebuilding the hands needs a new load.
            handsModelPrefab = null;
        }

        /// <summary>
        /// Set once per created weapon, so the mod aim pose is computed only once until
        /// CreateWeapon resets it.
        /// </summary>
        private bool calculatedModAimPosition = false;

        /// <summary>
        /// A clone of the weapon at the origin is posed at the start of IdleInAim on the base
        /// layer. The mod's camera point is then located in the clone by its path relative to
        /// Weapon. ModAimRotation is the inverse of that point's world rotation. After that
        /// rotation is applied to the clone, the negated position of the point is the offset that
        /// brings it to the origin.
        /// </summary>
        public void CalculateModAimPosition(WeaponModLoader weaponModLoader)
        {
            if (Weapon == null || calculatedModAimPosition)
                return;
            calculatedModAimPosition = true;

            GameObject weaponTemp = Instantiate(Weapon, Vector3.zero, Quaternion.identity) as GameObject;

            var animator = weaponTemp.GetComponent<Animator>();

            animator.StopPlayback();
            // An Update(0) after StopPlayback and again after Play evaluates the pose immediately
            // without advancing animation time.
            animator.Update(0f);
            animator.Play(AnimatorHashes.IdleInAim, BaseLayerIndex, 0f);
            animator.Update(0f);
            
            var path = weaponModLoader.CameraPoint.transform.GetFullPathFromTransform(true, 0, Weapon.transform);

            var cameraPoint = weaponTemp.transform.Find(path);

            ModAimRotation = Quaternion.Inverse(cameraPoint.transform.rotation);

            weaponTemp.transform.localRotation = ModAimRotation;

            ModAimPosition = -cameraPoint.transform.position;
            
            // DestroyImmediate removes the clone within this call, so it never renders.
            DestroyImmediate(weaponTemp);
        }

        public Vector3 ModAimPosition { get; private set; }
        
        public Quaternion ModAimRotation { get; private set; }
    }
}
