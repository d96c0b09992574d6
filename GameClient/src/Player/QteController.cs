/*
 * Runs the local player's side of a QTE fight against a zombie, as a state machine stepped in
 * Update: Inactive, Starting, Process, Win or Lose, Ending, and back to Inactive. Whether a fight
 * or a result exists comes from the qteFight and qteResult tables, keyed by the local avatar or
 * the attacker. On start the world camera is detached from the first-person rig and parented under
 * a separate "Camera QTE Root". That root is blended to the zombie's cameraRootDummy, held there,
 * then blended back before the camera is reattached. UpdateQteInput rewrites a given local input
 * and reports whether a QTE is running. A cleanup action set through SetCleanupAction runs when
 * the fight ends or on destroy.
 */
using System;
using Common;
using Common.Game;
using Common.Game.Input;
using GameClient.Audio;
using GameClient.Inventory.Loaders;
using GameClient.Managers.Game;
using UnityEngine;

namespace GameClient.Player
{
  public class QteController : MonoBehaviour
  {
    /// <summary>
    /// Two left clicks are needed before the QTE button is sent.
    /// </summary>
    private const int QteKeyPressRequired = 2;
    /// <summary>
    /// At 8 per second the blend-in takes about 0.125 s. At the ending speed of 2.5 it takes about
    /// 0.4 s.
    /// </summary>
    private const float StartingQteSpeed = 8f;
    /// <summary>
    /// How long, in seconds, the camera stays on the zombie after a win.
    /// </summary>
    private const float QteWinTime = 1f;
    private const float EndingQteSpeed = 2.5f;
    private GameObject attackingZombieSkin;
    private Animator attackingZombieAnimator;
    private HandsLoader handsLoader;
    private Transform attackingZombieCameraRoot;
    private GameObject attackingZombieKnifeRoot;
    /// <summary>
    /// Blend progress from 0 to 1 in Starting and Ending. In Win and Lose it holds elapsed seconds.
    /// </summary>
    private float stateNormalizedTime;
    private int qteKeyPressCount;
    private Vector3 lastPos;
    private Quaternion lastRot;
    private GameObject cameraQteRoot;
    private bool qteButtonPressed;
    private FirstPersonCamera firstPersonCamera;
    private Action cleanupAction;

    public QteController.QteState CurrentQteState { get; private set; }

    public GameObject AttackingZombie { get; private set; }

    public ulong AttackingZombieId { get; private set; }

    private void Awake()
    {
      this.firstPersonCamera = this.GetComponent<FirstPersonCamera>();
      this.cameraQteRoot = new GameObject("Camera QTE Root");
    }

    private void OnDestroy()
    {
      // Destroy also undoes the zombie's QTE animator layer, and it runs any cleanup action
      // directly, without the death-camera step in Cleanup.
      if (this.handsLoader != null)
      {
        UnityEngine.Object.Destroy(this.handsLoader);
        this.handsLoader = null;
      }
      if (this.cameraQteRoot != null)
      {
        UnityEngine.Object.Destroy(this.cameraQteRoot);
        this.cameraQteRoot = null;
      }
      if (this.attackingZombieAnimator != null)
      {
        int layerIndex = this.attackingZombieAnimator.GetLayerIndex("First person qte");
        this.attackingZombieAnimator.SetLayerWeight(layerIndex, 0.0f);
        this.attackingZombieAnimator = null;
      }
      if (this.cleanupAction == null)
        return;
      this.cleanupAction();
      this.cleanupAction = null;
    }

    public bool UpdateQteInput(GameMatchBase.LocalInput input)
    {
      // Once latched, the Qte bit is added on every call until qteButtonPressed is cleared.
      if (this.qteButtonPressed)
        input.buttons |= Buttons.Qte;
      if (this.AttackingZombie != null)
      {
        // Points the yaw at the attacker with level pitch, overriding the player's own look.
        float yaw = Quaternion.LookRotation((this.AttackingZombie.transform.position - this.transform.position).normalized).eulerAngles.y;
        input.yaw = Common.Utility.TruncateAngle(yaw);
        input.pitch = 0.0f;
      }
      return this.CurrentQteState != QteController.QteState.Inactive;
    }

    private void Update()
    {
      switch (this.CurrentQteState)
      {
        case QteController.QteState.Starting:
          this.UpdateStarting();
          break;
        case QteController.QteState.Process:
          this.UpdateProcess();
          break;
        case QteController.QteState.Win:
          this.UpdateWin();
          break;
        case QteController.QteState.Lose:
          this.UpdateLose();
          break;
        case QteController.QteState.Ending:
          this.UpdateEnd();
          break;
        case QteController.QteState.Inactive:
          this.UpdateInactive();
          break;
      }
    }

    private bool HasQteFight()
    {
      return GameMatch.instance.gamestate.tables.qteFight.Exists(GameMatch.instance.localAvatarID);
    }

    private bool HasQteWonResult()
    {
      return GameMatch.instance.gamestate.tables.qteResult.Exists(GameMatch.instance.localAvatarID);
    }

    /// <summary>
    /// A result row keyed by the attacker counts as the local player's loss.
    /// </summary>
    private bool HasQteLossResult()
    {
      return GameMatch.instance.gamestate.tables.qteResult.Exists(this.AttackingZombieId);
    }

    private QteFight GetQteFight()
    {
      return GameMatch.instance.gamestate.tables.qteFight.GetCopy(GameMatch.instance.localAvatarID);
    }

    /// <summary>
    /// Needs both the fight row and the zombie camera root, which SetEndParams clears.
    /// </summary>
    private bool IsValidQte()
    {
      if (this.HasQteFight())
        return this.attackingZombieCameraRoot != null;
      return false;
    }

    private void UpdateInactive()
    {
      if (!this.HasQteFight())
        return;
      QteFight qteFight = this.GetQteFight();
      GameObject attackingZombie = GameMatch.instance.GetManager<ZombieManager>().TryGetZombieGameObject(qteFight.attacker);
      // If the zombie object is not found, the state stays Inactive and the next frame tries
      // again.
      if (attackingZombie == null)
        return;
      this.qteButtonPressed = false;
      this.AttackingZombieId = qteFight.attacker;
      this.CurrentQteState = QteController.QteState.Starting;
      this.stateNormalizedTime = 0.0f;
      this.qteKeyPressCount = 0;
      // Records the camera's world pose as the starting point of the blend in.
      this.lastPos = this.firstPersonCamera.WorldCameraObject.transform.position;
      this.lastRot = this.firstPersonCamera.WorldCameraObject.transform.rotation;
      this.cameraQteRoot.transform.position = this.transform.position;
      this.cameraQteRoot.transform.rotation = this.transform.rotation;
      this.firstPersonCamera.DetachCamera();
      // worldPositionStays false keeps the camera's local pose, so from now on it follows
      // cameraQteRoot, whose pose the later states drive.
      this.firstPersonCamera.WorldCameraObject.transform.SetParent(this.cameraQteRoot.transform, false);
      this.AttackingZombie = attackingZombie;
      this.attackingZombieCameraRoot = Utility.FindChildRecursively(this.AttackingZombie.transform, "cameraRootDummy");
      this.attackingZombieSkin = this.AttackingZombie.transform.Find("Skin").gameObject;
      this.attackingZombieAnimator = this.attackingZombieSkin.GetComponent<Animator>();
      int layerIndex = this.attackingZombieAnimator.GetLayerIndex("First person qte");
      // Turns the zombie's "First person qte" animator layer fully on. Ending and OnDestroy set it
      // back to 0.
      this.attackingZombieAnimator.SetLayerWeight(layerIndex, 1f);
      HandsItemModelLoader component = this.AttackingZombie.GetComponent<HandsItemModelLoader>();
      component.ItemName = "item_knife_default";
      this.attackingZombieKnifeRoot = component.ItemInstance;
      // Forces the attacker's hand item to the knife and shows it. SetEndParams hides it again.
      this.attackingZombieKnifeRoot.SetActive(true);
    }

    private void UpdateStarting()
    {
      if (!this.IsValidQte())
      {
        this.SetEndParams();
      }
      else
      {
        // Min clamps the value to exactly 1, so the Equals(1f) test can pass. Example: at 60 fps
        // each step is about 0.133, so it arrives after 8 frames.
        this.stateNormalizedTime = Mathf.Min(this.stateNormalizedTime + StartingQteSpeed * Time.deltaTime, 1f);
        this.cameraQteRoot.transform.position = Vector3.Lerp(this.lastPos, this.attackingZombieCameraRoot.position, this.stateNormalizedTime);
        this.cameraQteRoot.transform.rotation = Quaternion.Slerp(this.lastRot, this.attackingZombieCameraRoot.rotation, this.stateNormalizedTime);
        if (!this.stateNormalizedTime.Equals(1f))
          return;
        // Added on arrival and destroyed in SetEndParams or OnDestroy.
        this.handsLoader = this.attackingZombieSkin.gameObject.AddComponent<HandsLoader>();
        this.handsLoader.ItemName = "default";
        this.CurrentQteState = QteController.QteState.Process;
      }
    }

    private void UpdateProcess()
    {
      // When the fight row is gone, the result tables decide the outcome: a local result means
      // Win, an attacker result means Lose, and neither means end straight away.
      if (!this.IsValidQte())
      {
        if (this.HasQteWonResult())
        {
          this.qteButtonPressed = false;
          this.stateNormalizedTime = 0.0f;
          this.CurrentQteState = QteController.QteState.Win;
        }
        else if (this.HasQteLossResult())
        {
          this.qteButtonPressed = false;
          this.stateNormalizedTime = 0.0f;
          this.CurrentQteState = QteController.QteState.Lose;
        }
        else
          this.SetEndParams();
      }
      else
      {
        this.cameraQteRoot.transform.position = this.attackingZombieCameraRoot.position;
        this.cameraQteRoot.transform.rotation = this.attackingZombieCameraRoot.rotation;
        QteFight qteFight = this.GetQteFight();
        // Clicks stop counting once localTime reaches one unit before the fight's endTime.
        if (GameMatch.instance.localTime >= qteFight.endTime - 1)
          return;
        if (Input.GetMouseButtonDown(0))
          ++this.qteKeyPressCount;
        if (this.qteKeyPressCount < QteKeyPressRequired)
          return;
        this.qteButtonPressed = true;
      }
    }

    private void UpdateWin()
    {
      if (!this.HasQteWonResult() || this.attackingZombieCameraRoot == null)
      {
        this.SetEndParams();
      }
      else
      {
        this.stateNormalizedTime += Time.deltaTime;
        this.cameraQteRoot.transform.position = this.attackingZombieCameraRoot.position;
        this.cameraQteRoot.transform.rotation = this.attackingZombieCameraRoot.rotation;
        // Ends after one second, or earlier if the result row disappears.
        if (this.stateNormalizedTime < QteWinTime)
          return;
        this.SetEndParams();
      }
    }

    private void UpdateLose()
    {
      // Lose has no timer. It ends only when the attacker's result row or the camera root goes
      // away.
      if (!this.HasQteLossResult() || this.attackingZombieCameraRoot == null)
      {
        this.SetEndParams();
      }
      else
      {
        this.stateNormalizedTime += Time.deltaTime;
        this.cameraQteRoot.transform.position = this.attackingZombieCameraRoot.position;
        this.cameraQteRoot.transform.rotation = this.attackingZombieCameraRoot.rotation;
      }
    }

    private void SetEndParams()
    {
      // Clears the attacker references but keeps attackingZombieAnimator, so UpdateEnd can reset
      // its layer after the blend back.
      this.AttackingZombieId = 0UL;
      this.CurrentQteState = QteController.QteState.Ending;
      this.stateNormalizedTime = 0.0f;
      this.qteKeyPressCount = 0;
      // The camera's current pose becomes the start of the blend back.
      this.lastPos = this.firstPersonCamera.WorldCameraObject.transform.position;
      this.lastRot = this.firstPersonCamera.WorldCameraObject.transform.rotation;
      this.AttackingZombie = null;
      this.attackingZombieCameraRoot = null;
      if (this.attackingZombieKnifeRoot != null)
        this.attackingZombieKnifeRoot.SetActive(false);
      this.attackingZombieKnifeRoot = null;
      this.attackingZombieSkin = null;
      UnityEngine.Object.Destroy(this.handsLoader);
      // When a cleanup action is set, Cleanup switches the state to Inactive, so the Ending blend
      // and AttachCamera do not run.
      this.Cleanup();
    }

    private void UpdateEnd()
    {
      this.stateNormalizedTime = Mathf.Min(this.stateNormalizedTime + EndingQteSpeed * Time.deltaTime, 1f);
      // Blends from the captured pose back to the rig's WorldCameraRoot. At 2.5 per second and 60
      // fps that takes about 24 frames.
      this.cameraQteRoot.transform.position = Vector3.Lerp(this.lastPos, this.firstPersonCamera.WorldCameraRoot.position, this.stateNormalizedTime);
      this.cameraQteRoot.transform.rotation = Quaternion.Slerp(this.lastRot, this.firstPersonCamera.WorldCameraRoot.rotation, this.stateNormalizedTime);
      if (!this.stateNormalizedTime.Equals(1f))
        return;
      // The layer is reset only after the blend, so the zombie keeps its QTE pose while the camera
      // returns.
      if (this.attackingZombieAnimator != null)
      {
        int layerIndex = this.attackingZombieAnimator.GetLayerIndex("First person qte");
        this.attackingZombieAnimator.SetLayerWeight(layerIndex, 0.0f);
      }
      this.attackingZombieAnimator = null;
      this.qteButtonPressed = false;
      // AttachCamera parents the camera to the rig and zeroes its local pose.
      this.firstPersonCamera.AttachCamera();
      this.CurrentQteState = QteController.QteState.Inactive;
    }

    private void Cleanup()
    {
      if (this.cleanupAction == null)
        return;
      // If the avatar manager has no death camera, one is created at the last captured pose. It
      // gets a FirstPersonCamera with zero height, and the audio listener moves onto it.
      if (GameMatch.instance.GetAvatarManager().deathCamera == null)
      {
        GameObject gameObject = new GameObject("Death Camera");
        AudioManager.ResetAudioListener();
        FirstPersonCamera firstPersonCamera = gameObject.AddComponent<FirstPersonCamera>();
        AudioManager.AttachAudioListener(gameObject);
        firstPersonCamera.avatarHeight = 0.0f;
        gameObject.transform.position = this.lastPos;
        gameObject.transform.rotation = this.lastRot;
        GameMatch.instance.GetAvatarManager().deathCamera = gameObject;
      }
      this.cleanupAction();
      // Cleared after running, so the action fires once.
      this.cleanupAction = null;
      this.CurrentQteState = QteController.QteState.Inactive;
    }

    public void SetCleanupAction(Action cleanupAction)
    {
      // Replaces any action set earlier.
      this.cleanupAction = cleanupAction;
    }

    public enum QteState
    {
      Inactive,
      Starting,
      Process,
      Win,
      Lose,
      Ending,
    }
  }
}
