/*
 * Extends the base rig with a deeper chain: Camera Root, then CameraSway, then CameraRecoil. The
 * world camera and a "Weapon Main Root" both hang from CameraRecoil, and WorldCameraRoot is
 * re-pointed there, so attach and detach work on the recoil node. Each Update moves this object
 * toward the local avatar's game-state position and eases eye height toward the character sheet's
 * value. It then sets pitch and yaw from local input on Camera Root and view-kick rotation on
 * CameraRecoil. A sniper sight effect is added to the world camera and starts disabled.
 */
using Common;
using Common.Game;
using Common.Game.Input;
using GameClient.Player.HUD;
using UnityEngine;

namespace GameClient.Player
{
  public class FirstPersonCameraWithWeaponCamera : FirstPersonCamera
  {
    private Transform m_Transform;
    private const float CameraMoveSpeed = 9f;

    public SniperSightEffect SniperSightEffect
    {
      get;
      private set;
    }

    public GameObject WeaponSwayObject
    {
      get;
      private set;
    }

    public WeaponSway WeaponSway
    {
      get;
      private set;
    }

    public CameraSway CameraSway
    {
      get;
      private set;
    }

    public Transform Transform
    {
      get
      {
        if (this.m_Transform == null)
          this.m_Transform = this.transform;
        return this.m_Transform;
      }
    }

    public GameObject CameraRecoilObject
    {
      get;
      private set;
    }

    public Transform CameraRecoilTransform
    {
      get;
      private set;
    }

    public GameObject WeaponMainRootObject
    {
      get;
      private set;
    }

    public GameObject CameraSwayRootObject
    {
      get;
      private set;
    }

    private Quaternion absRot = Quaternion.identity;

    protected override void OnDestroy()
    {
      base.OnDestroy();
      Object.Destroy(this.WeaponMainRootObject);
    }

    public override void Reset()
    {
      // base.Reset calls OnDestroy virtually, which reaches the override above, so the old weapon
      // root is destroyed together with the old camera root before the chain is rebuilt.
      base.Reset();
      this.SniperSightEffect = this.WorldCameraObject.AddComponent<SniperSightEffect>();
      this.SniperSightEffect.Initialize();
      ((Behaviour) this.SniperSightEffect).enabled = false;
      this.WeaponMainRootObject = new GameObject("Weapon Main Root");
      this.WeaponSwayObject = new GameObject("WeaponSway");
      this.WeaponSway = this.WeaponSwayObject.AddComponent<WeaponSway>();
      this.WeaponSwayObject.transform.parent = this.WeaponMainRootObject.transform;
      this.WeaponSwayObject.transform.localPosition = Vector3.zero;
      this.WeaponSwayObject.transform.localRotation = Quaternion.identity;
      this.CameraSwayRootObject = new GameObject("CameraSway");
      this.CameraSwayRootObject.transform.parent = this.CameraRootTransform;
      this.CameraSwayRootObject.transform.localPosition = Vector3.zero;
      this.CameraSwayRootObject.transform.localRotation = Quaternion.identity;
      this.CameraSway = this.CameraSwayRootObject.AddComponent<CameraSway>();
      this.CameraSway.Transform.localPosition = Vector3.zero;
      this.CameraRecoilObject = new GameObject("CameraRecoil");
      this.CameraRecoilTransform = this.CameraRecoilObject.transform;
      this.CameraRecoilTransform.parent = this.CameraSwayRootObject.transform;
      this.CameraRecoilTransform.localPosition = Vector3.zero;
      this.CameraRecoilTransform.localRotation = Quaternion.identity;
      // Moves the world camera from Camera Root down to CameraRecoil, so that sway and recoil
      // rotations carry it.
      this.WorldCameraObject.transform.parent = this.CameraRecoilTransform;
      this.WeaponMainRootObject.transform.parent = this.CameraRecoilTransform;
      this.WeaponMainRootObject.transform.localPosition = Vector3.zero;
      // From here on, IsCameraRootAttached is true only while the camera sits under CameraRecoil.
      this.WorldCameraRoot = this.CameraRecoilTransform;
    }

    private void OnDisable()
    {
      if (GameMatch.instance == null || GameMatch.instance.localInput == null)
        return;
      // Clears every button, so no input stays held while this component is off.
      GameMatch.instance.localInput.buttons = 0;
    }

    protected override void Update()
    {
      GameMatch instance = GameMatch.instance;
      // Does nothing without a local avatar or after the match has finished.
      if (instance.localAvatarID == 0UL || instance.IsFinished())
        return;
      Quaternion quaternion = Quaternion.identity;
      CharacterSheetParams copy = instance.gamestate.tables.characterSheetParams.GetCopy(instance.localAvatarID);
      float avatarHeightChangeSpeed = copy.avatarHeightChangeSpeed;
      float avatarHeight = copy.avatarHeight;
      // The step is speed times a fixed 1/30 per frame, not deltaTime, so the rate follows the
      // frame rate. Example: a speed of 3 moves 0.1 per frame, so going from 1.57 to 1.0 takes 6
      // frames.
      this.avatarHeight = Mathf.MoveTowards(this.avatarHeight, avatarHeight, avatarHeightChangeSpeed * 0.0333333351f);
      Vector3 vector3 = GameMatch.instance.GetAvatarManager().LocalAvatarDescription.gsPosition - this.transform.position;
      // Closes 9*deltaTime of the remaining gap each frame. At 60 fps that is 15% of the distance
      // per frame.
      this.Transform.localPosition += vector3 * CameraMoveSpeed * Time.deltaTime;
      if (instance.gamestate.tables.viewKickState.Exists(instance.localAvatarID))
        quaternion = Geom.ToUnity(instance.gamestate.tables.viewKickState.GetCopy(instance.localAvatarID).rotation);
      // Input is refreshed before pitch and yaw are read from localInput.
      InputController.instance.UpdateInput();
      this.absRot = Quaternion.Euler(instance.localInput.pitch, instance.localInput.yaw, 0f);
      // While the camera is detached, position following and the input refresh still run, but
      // height and rotations are not applied to the rig.
      if (!this.IsCameraRootAttached())
        return;
      Vector3 position = Vector3.zero;
      // Eye height is the eased avatar height plus the match's cameraYOffset.
      position.y = this.avatarHeight + instance.cameraYOffset;
      this.CameraRootTransform.localPosition = position;
      this.CameraRootTransform.localRotation = this.absRot;
      this.CameraRecoilTransform.localRotation = quaternion;
    }
  }
}
