/*
 * Turns local mouse, keyboard and touch-stick input into the match's shared LocalInput: a look
 * offset, a movement vector and a Buttons bitmask. UpdateInput drives everything: it fetches the
 * managers from GameMatch on first use, syncs the visibility of the HUD shoot, knife and grenade
 * buttons, and clears buttons and returns while there is no avatar, a replay or pause is active,
 * or time is slowed. Otherwise it calls UpdateLook, which smooths the mouse in GetMouseLook and
 * may add an auto-aim pull through AutoAim and ProcessAim, then adds the result to yaw and pitch.
 * ProcessAim sets hasTarget and CheckSprint sets isSprint and canSprint, and CheckShoot reads
 * those values later in the same call.
 */
using Common;
using ES;
using Common.Game;
using Common.Game.Input;
using GameClient.Managers;
using GameClient.Managers.Game;
using GameClient.Player;
using GameClient.Storage;
using GameClient.UI.HUD;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityStandardAssets.CrossPlatformInput;

namespace GameClient
{
	public class InputController : MonoBehaviour
	{
		/// <summary>
		/// Frame time scaled so it is 1 at 60 fps; at 30 fps it is about 2.
		/// </summary>
		public float Delta
		{
			get
			{
				return Time.deltaTime * 60f;
			}
		}

		private void Awake()
		{
			// A static handle; the last instance to wake replaces any earlier one.
			InputController.instance = this;
		}

		public void SetShootAnimationCooldown(float newCooldown)
		{
			this.shootAnimationCooldown = newCooldown;
		}

		/// <summary>
		/// Overwrites inputOffset with this frame's mouse look, and auto-aim then adds to it;
		/// UpdateInput must reset hasTarget before this runs.
		/// </summary>
		public void UpdateLook()
		{
			this.inputOffset = this.GetMouseLook();
			if (PlayerPreferences.AutoAim)
			{
				this.AutoAim();
			}
		}

		public void UpdateInput()
		{
			// The managers are looked up once and cached, so GameMatch.instance must exist by the
			// first call.
			if (this.raycastManager == null)
			{
				this.raycastManager = GameMatch.instance.GetManager<RaycastManager>();
			}
			if (this.zombieManager == null)
			{
				this.zombieManager = GameMatch.instance.GetManager<ZombieManager>();
			}
			if (this.avatarManager == null)
			{
				this.avatarManager = GameMatch.instance.GetAvatarManager();
			}
			// Counts down in seconds and stops at 0; shooting is allowed only once it is exactly
			// 0.
			this.shootAnimationCooldown = Mathf.Max(0f, this.shootAnimationCooldown - Time.deltaTime);
			// SetActive is called only when the state differs, not every frame.
			if (GuiManager.Instance.shootButton.activeSelf != !PlayerPreferences.AutoShoot)
			{
				GuiManager.Instance.shootButton.SetActive(!PlayerPreferences.AutoShoot);
			}
			bool knifeAvailable = this.CheckKnife();
			if (GuiManager.Instance.knifeButton.activeSelf != knifeAvailable)
			{
				GuiManager.Instance.knifeButton.SetActive(knifeAvailable);
			}
			bool grenadeAvailable = this.CheckGrenade();
			if (GuiManager.Instance.grenadeButton.activeSelf != grenadeAvailable)
			{
				GuiManager.Instance.grenadeButton.SetActive(grenadeAvailable);
			}
			GameMatchBase.LocalInput localInput = GameMatch.instance.localInput;
			localInput.localAvatarId = GameMatch.instance.localAvatarID;
			// Checked before the early return, so Escape toggles the pause window even while input
			// is blocked.
			if (Input.GetKeyDown(KeyCode.Escape))
			{
				GuiManager.GuiCanvas.GetComponent<PauseGameWindow>().Switch();
			}
			// An avatar id of 0 means no local avatar; only the buttons are cleared, and yaw,
			// pitch and moveVector keep their last values.
			if (GameMatch.instance.localAvatarID == 0UL || GameMatch.instance.replayMode || GameMatch.instance.pauseMode || Time.timeScale < 1f)
			{
				localInput.buttons = default(Buttons);
				return;
			}
			// Cleared before UpdateLook so that only a target found this frame by ProcessAim
			// counts for auto-shoot.
			this.hasTarget = false;
			this.UpdateLook();
			Buttons buttons = default(Buttons);
			// When the QTE controller takes the input, this returns before yaw, pitch, movement
			// and buttons are written, leaving them as they were.
			if (this.avatarManager.LocalAvatarDescription != null && this.avatarManager.LocalQteController.UpdateQteInput(localInput))
			{
				return;
			}
			localInput.yaw += this.inputOffset.x;
			localInput.pitch += this.inputOffset.y;
			localInput.yaw = Common.Utility.TruncateAngle(localInput.yaw);
			// Pitch is kept within ±83.
			localInput.pitch = Mathf.Clamp(localInput.pitch, -83f, 83f);
			localInput.moveVector = BEPUutilities.Vector2.Zero;
			// W is +Y, S is −Y, A is +X and D is −X; opposite keys cancel out, and keys and stick
			// add together, so W plus a full stick gives Y = 2.
			if (Input.GetKey(KeyCode.W))
			{
				localInput.moveVector += new BEPUutilities.Vector2(0f, 1f);
			}
			if (Input.GetKey(KeyCode.S))
			{
				localInput.moveVector += new BEPUutilities.Vector2(0f, -1f);
			}
			if (Input.GetKey(KeyCode.A))
			{
				localInput.moveVector += new BEPUutilities.Vector2(1f, 0f);
			}
			if (Input.GetKey(KeyCode.D))
			{
				localInput.moveVector += new BEPUutilities.Vector2(-1f, 0f);
			}
			// The stick is quantised: past 0.7 gives 1, past 0.4 gives 0.65, past 0.15 gives 0.3,
			// and anything smaller is a dead zone; for example 0.5 gives 0.65.
			float axis = CrossPlatformInputManager.GetAxis("Vertical");
			if (axis > 0f)
			{
				if (axis > 0.7f)
				{
					localInput.moveVector.Y += 1f;
				}
				else if (axis > 0.4f)
				{
					localInput.moveVector.Y += 0.65f;
				}
				else if (axis > 0.15f)
				{
					localInput.moveVector.Y += 0.3f;
				}
			}
			else if (axis < -0.7f)
			{
				localInput.moveVector.Y -= 1f;
			}
			else if (axis < -0.4f)
			{
				localInput.moveVector.Y -= 0.65f;
			}
			else if (axis < -0.15f)
			{
				localInput.moveVector.Y -= 0.3f;
			}
			// The sign is flipped against the vertical axis: a positive horizontal stick lowers X,
			// matching D.
			float axis2 = CrossPlatformInputManager.GetAxis("Horizontal");
			if (axis2 > 0f)
			{
				if (axis2 > 0.7f)
				{
					localInput.moveVector.X -= 1f;
				}
				else if (axis2 > 0.4f)
				{
					localInput.moveVector.X -= 0.65f;
				}
				else if (axis2 > 0.15f)
				{
					localInput.moveVector.X -= 0.3f;
				}
			}
			else if (axis2 < -0.7f)
			{
				localInput.moveVector.X += 1f;
			}
			else if (axis2 < -0.4f)
			{
				localInput.moveVector.X += 0.65f;
			}
			else if (axis2 < -0.15f)
			{
				localInput.moveVector.X += 0.3f;
			}
			// Called each frame for its side effects on isSprint and canSprint, and its return
			// value fills the strafe button image.
			float value = this.CheckSprint();
			if (this.canSprint && CrossPlatformInputManager.GetButton("Strafe"))
			{
				// Sprinting overrides any forward or backward movement with full forward.
				localInput.moveVector.Y = 1f;
				buttons |= Buttons.Run;
			}
			GuiManager.Instance.strafeButtonImage.fillAmount = value;
			if (CrossPlatformInputManager.GetButton("Aim"))
			{
				buttons |= Buttons.Aim;
			}
			if (CrossPlatformInputManager.GetButton("Jump"))
			{
				buttons |= Buttons.Jump;
			}
			if (CrossPlatformInputManager.GetButton("Reload"))
			{
				buttons |= Buttons.Reload;
			}
			if (CrossPlatformInputManager.GetButton("Grenade"))
			{
				buttons |= Buttons.Consume0;
			}
			if (CrossPlatformInputManager.GetButton("Knife") || Input.GetKey(KeyCode.K))
			{
				buttons |= Buttons.Knife;
			}
			if (PickupIndicator.Instance.keyPressed)
			{
				buttons |= Buttons.Pickup;
			}
			bool wantsToShoot = false;
			// The auto-shoot check, the T key or the Shoot button all count, but only once the
			// animation cooldown has run out.
			if (this.CheckShoot() || CrossPlatformInputManager.GetButton("Shoot"))
			{
				if (this.shootAnimationCooldown.Equals(0f))
				{
					wantsToShoot = true;
				}
			}
			// SniperShootIndicator gets the wish and its return value decides whether the Shoot
			// bit is set.
			if (SniperShootIndicator.Instance.SetShootState(wantsToShoot))
			{
				buttons |= Buttons.Shoot;
			}
			if (Input.GetKey(KeyCode.F4))
			{
				buttons |= Buttons.Screenshot;
			}
			// Assigned in one step, so this frame's bitmask replaces the previous one entirely.
			localInput.buttons = buttons;
		}

		/// <summary>
		/// True if any non-local, visible enemy has a range below 2.15; only the first
		/// avatarTable.count entries are scanned.
		/// </summary>
		public bool CheckKnife()
		{
			Table<AvatarManager.AvatarDescriptionHandle> avatarTable = this.avatarManager.handles.avatarTable;
			for (int i = 0; i < avatarTable.count; i++)
			{
				AvatarDescription avatarDescription = avatarTable.data[i].avatarDescription;
				if (!avatarDescription.isLocalAvatar && avatarDescription.isEnemy && avatarDescription.isVisible && avatarDescription.range < 2.15f)
				{
					return true;
				}
			}
			return false;
		}

		public bool CheckGrenade()
		{
			if (GameMatch.instance.GetAvatarManager().LocalAvatarDescription != null)
			{
				// Looks for the equipped item of the local avatar whose slot includes the Gren1
				// bit, and uses the returned key to find the grenade bag.
				ulong avatar = GameMatch.instance.gamestate.tables.equippedItem.First((EquippedItem eqItem) => eqItem.avatar == GameMatch.instance.localAvatarID && (eqItem.slot & EquipmentSlot.Gren1) == EquipmentSlot.Gren1);
				GrenadeBag grenadeBag;
				if (GameMatch.instance.gamestate.tables.grenadeBag.TryGetCopy(avatar, out grenadeBag))
				{
					// The grenade counts as available only when the bag holds at least one.
					return grenadeBag.amount > 0;
				}
			}
			return false;
		}

		/// <summary>
		/// T always forces a shot. Auto-shoot also needs the preference, a target found this frame,
		/// no sprinting, a non-zero mannequin hit and a hit distance below the weapon's maximum.
		/// </summary>
		public bool CheckShoot()
		{
			if (PlayerPreferences.AutoShoot && this.hasTarget && !this.isSprint)
			{
				if (this.raycastManager.hitMannequinID != 0UL)
				{
					// Used when the avatar has no characterSheetParams row.
					float maxDistance = 50f;
					CharacterSheetParams characterSheetParams;
					if (GameMatch.instance.gamestate.tables.characterSheetParams.TryGetCopy(GameMatch.instance.localAvatarID, out characterSheetParams))
					{
						maxDistance = characterSheetParams.weaponMaxDistance;
					}
					return this.raycastManager.hitDist < maxDistance || Input.GetKey(KeyCode.T);
				}
				return Input.GetKey(KeyCode.T);
			}
			return Input.GetKey(KeyCode.T);
		}

		/// <summary>
		/// Returns the sprint gauge fill from 0 to 1 and sets isSprint and canSprint.
		/// </summary>
		private float CheckSprint()
		{
			if (GameMatch.instance.localAvatarID == 0UL)
			{
				this.isSprint = false;
				return 0f;
			}
			CharacterSheetParams characterSheetParams = GameMatch.instance.gamestate.tables.characterSheetParams.GetCopy(GameMatch.instance.localAvatarID);
			Endurance endurance = GameMatch.instance.gamestate.tables.endurance.GetCopy(GameMatch.instance.localAvatarID);
			this.isSprint = (GameMatch.instance.gamestate.tables.characterState.GetCopy(GameMatch.instance.localAvatarID).move == CharacterState.Move.Run);
			float enduranceRatio = endurance.endurance / characterSheetParams.enduranceRequiredToRun;
			// Sprinting can start only with a full ratio, but once running it may go on below it.
			this.canSprint = (enduranceRatio >= 1f || this.isSprint);
			if (enduranceRatio >= 1f)
			{
				return 1f;
			}
			if (enduranceRatio < 0.3f)
			{
				return 0f;
			}
			// Linear between ratios 0.3 and 1; for example a ratio of 0.65 gives (0.65 − 0.3) /
			// 0.7 = 0.5.
			return (enduranceRatio - 0.3f) / 0.7f;
		}

		private bool AutoAim()
		{
			// The list is reused across frames to avoid allocating each time.
			this.targetPositions.Clear();
			Table<AvatarManager.AvatarDescriptionHandle> avatarTable = this.avatarManager.handles.avatarTable;
			for (int i = 0; i < avatarTable.count; i++)
			{
				AvatarDescription avatarDescription = avatarTable.data[i].avatarDescription;
				// A candidate needs raycastDot ≥ 0.8; avatars must also be alive enemies, and each
				// aim point is raised 1.35 above the base position.
				if (!avatarDescription.isLocalAvatar && avatarDescription.isAlive && avatarDescription.isEnemy && avatarDescription.isVisible && avatarDescription.raycastDot >= 0.8f)
				{
					Vector3 gsPosition = avatarDescription.gsPosition;
					gsPosition.y += 1.35f;
					this.targetPositions.Add(gsPosition);
				}
			}
			Table<ZombieManager.ZombieHandle> zombie = this.zombieManager.handles.zombie;
			for (int j = 0; j < zombie.count; j++)
			{
				ZombieManager.ZombieHandle zombieHandle = zombie.data[j];
				if (zombieHandle.transform != null && zombieHandle.isVisible && zombieHandle.raycastDot >= 0.8f)
				{
					// Zombies use their transform's local position, while avatars use gsPosition.
					Vector3 localPosition = zombieHandle.transform.localPosition;
					localPosition.y += 1.35f;
					this.targetPositions.Add(localPosition);
				}
			}
			if (this.targetPositions.Count == 0)
			{
				return false;
			}
			// Aims from the world camera root of the local avatar's weapon camera.
			Transform worldCameraRoot = this.avatarManager.LocalAvatarCameraWithWeaponCamera.WorldCameraRoot;
			this.ProcessAim(worldCameraRoot.position, worldCameraRoot.rotation);
			return false;
		}

		/// <summary>
		/// Picks the target closest in angle to the current look and adds a partial turn toward it
		/// to inputOffset.
		/// </summary>
		private void ProcessAim(Vector3 myPos, Quaternion myLook)
		{
			int count = this.targetPositions.Count;
			float bestAngle = float.MaxValue;
			Quaternion bestLook = Quaternion.identity;
			bool found = false;
			for (int i = 0; i < count; i++)
			{
				Vector3 toTarget = this.targetPositions[i] - myPos;
				Quaternion lookRotation = Quaternion.LookRotation(toTarget);
				float angle = Quaternion.Angle(myLook, lookRotation);
				// tgA / distance shrinks as the target gets farther away, so distant targets must
				// already be closer to the crosshair to qualify.
				float angularRadius = Mathf.Atan(this.tgA / toTarget.magnitude);
				// Angle is in degrees: it must stay under aimLimit, and once converted to radians
				// it must also fall inside the target's angular radius.
				if (angle < this.aimLimit && angle * Mathf.Deg2Rad < angularRadius && angle < bestAngle)
				{
					found = true;
					bestAngle = angle;
					bestLook = lookRotation;
				}
			}
			if (!found)
			{
				return;
			}
			Quaternion quaternion = Quaternion.identity;
			if (!this.aimInverse)
			{
				// Turns a fraction aimSpeed × deltaTime of the way per frame; for example 5 ×
				// 0.033 ≈ 0.17 at 30 fps. aimInverse swaps the ends.
				quaternion = Quaternion.Slerp(myLook, bestLook, this.aimSpeed * Time.deltaTime);
			}
			else
			{
				quaternion = Quaternion.Slerp(bestLook, myLook, this.aimSpeed * Time.deltaTime);
			}
			Vector3 eulerAngles = quaternion.eulerAngles;
			Vector3 eulerAngles2 = myLook.eulerAngles;
			// The Euler angles are moved into (−180, 180] so that the differences below do not
			// jump at the 0/360 seam.
			if (eulerAngles.x > 180f)
			{
				eulerAngles.x -= 360f;
			}
			if (eulerAngles.y > 180f)
			{
				eulerAngles.y -= 360f;
			}
			if (eulerAngles2.x > 180f)
			{
				eulerAngles2.x -= 360f;
			}
			if (eulerAngles2.y > 180f)
			{
				eulerAngles2.y -= 360f;
			}
			// Yaw is the change around Y and pitch the change around X between the slerped and
			// current look.
			float yawDelta = eulerAngles.y - eulerAngles2.y;
			float pitchDelta = eulerAngles.x - eulerAngles2.x;
			if (yawDelta > 180f)
			{
				yawDelta -= 360f;
			}
			else if (yawDelta < -180f)
			{
				yawDelta += 360f;
			}
			if (pitchDelta > 180f)
			{
				pitchDelta -= 360f;
			}
			// When the pull goes the same way as the player's mouse, or the mouse is still, it is
			// added in full; against the mouse it is scaled down. For example, with yawDelta 2,
			// inputOffset.x −0.5, aimFactor 0.1 and sensitivity 1, only 0.2 is added.
			if ((yawDelta > 0f && this.inputOffset.x >= 0f) || (yawDelta < 0f && this.inputOffset.x <= 0f))
			{
				this.inputOffset.x = this.inputOffset.x + yawDelta;
			}
			else
			{
				this.inputOffset.x = this.inputOffset.x + yawDelta * this.aimFactor * InputController.sensitivityX * InputController.sensitivityXfactor;
			}
			if ((pitchDelta > 0f && this.inputOffset.y >= 0f) || (pitchDelta < 0f && this.inputOffset.y <= 0f))
			{
				this.inputOffset.y = this.inputOffset.y + pitchDelta;
			}
			else
			{
				this.inputOffset.y = this.inputOffset.y + pitchDelta * this.aimFactor * InputController.sensitivityY * InputController.sensitivityYfactor;
			}
			this.hasTarget = true;
		}

		protected virtual Vector2 GetMouseLook()
		{
			// Cached per frame, so a second call in the same frame returns the same value without
			// reading the axes again.
			if (this.m_LastMouseLookFrame == Time.frameCount)
			{
				return this.m_CurrentMouseLook;
			}
			this.m_LastMouseLookFrame = Time.frameCount;
			this.inputOffset.x = CrossPlatformInputManager.GetAxis("Mouse X");
			this.inputOffset.y = CrossPlatformInputManager.GetAxis("Mouse Y");
			// Axis values are scaled by screen size; for example 10 on a 1920-wide screen gives 10
			// × 180 / 1920 = 0.9375.
			this.inputOffset.x = this.inputOffset.x * 180f / Screen.width;
			this.inputOffset.y = this.inputOffset.y * 90f / Screen.height;
			this.m_MouseLookSmoothMove.x = this.inputOffset.x * Time.timeScale;
			this.m_MouseLookSmoothMove.y = this.inputOffset.y * Time.timeScale;
			this.MouseLookSmoothSteps = Mathf.Clamp(this.MouseLookSmoothSteps, 1, 20);
			this.MouseLookSmoothWeight = Mathf.Clamp01(this.MouseLookSmoothWeight);
			// Trimmed to Steps before adding, so the buffer holds up to Steps + 1 entries.
			while (this.m_MouseLookSmoothBuffer.Count > this.MouseLookSmoothSteps)
			{
				this.m_MouseLookSmoothBuffer.RemoveAt(0);
			}
			this.m_MouseLookSmoothBuffer.Add(this.m_MouseLookSmoothMove);
			float weight = 1f;
			Vector2 smoothSum = Vector2.zero;
			float weightSum = 0f;
			// Walks from the newest entry down to index 1, so the oldest entry never counts; with
			// a single entry the sum stays zero. The weight shrinks each step by
			// MouseLookSmoothWeight / Delta, so at 60 fps with 0.5 the weights are 1, 0.5, 0.25
			// and so on.
			for (int i = this.m_MouseLookSmoothBuffer.Count - 1; i > 0; i--)
			{
				smoothSum += this.m_MouseLookSmoothBuffer[i] * weight;
				weightSum += 1f * weight;
				weight *= this.MouseLookSmoothWeight / this.Delta;
			}
			// A floor of 1 avoids dividing by a tiny or zero weight sum.
			weightSum = Mathf.Max(1f, weightSum);
			this.m_CurrentMouseLook = vp_MathUtility.NaNSafeVector2(smoothSum / weightSum, default(Vector2));
			float acceleration = 0f;
			float absLookX = Mathf.Abs(this.m_CurrentMouseLook.x);
			float absLookY = Mathf.Abs(this.m_CurrentMouseLook.y);
			if (this.MouseLookAcceleration)
			{
				acceleration = Mathf.Sqrt(absLookX * absLookX + absLookY * absLookY) / this.Delta;
				// A threshold of 0 turns acceleration off; otherwise only speeds above it count.
				acceleration = ((acceleration <= this.MouseLookAccelerationThreshold || this.MouseLookAccelerationThreshold == 0f) ? 0f : acceleration);
			}
			// Acceleration raises the effective sensitivity by 0.1 per unit.
			this.m_CurrentMouseLook.x = this.m_CurrentMouseLook.x * (InputController.sensitivityX + acceleration * 0.1f) * InputController.sensitivityXfactor;
			this.m_CurrentMouseLook.y = this.m_CurrentMouseLook.y * (InputController.sensitivityY + acceleration * 0.1f) * InputController.sensitivityYfactor;
			// Y is negated unless invertMouse is set.
			this.m_CurrentMouseLook.y = (InputController.invertMouse ? this.m_CurrentMouseLook.y : (-this.m_CurrentMouseLook.y));
			return this.m_CurrentMouseLook;
		}

		/// <summary>
		/// Clamped to 1–20 at each read.
		/// </summary>
		public int MouseLookSmoothSteps = 10;

		/// <summary>
		/// Clamped to 0–1 at each read.
		/// </summary>
		public float MouseLookSmoothWeight = 0.5f;

		public bool MouseLookAcceleration = true;

		public float MouseLookAccelerationThreshold = 0.1f;

		protected Vector2 m_MouseLookSmoothMove = Vector2.zero;

		protected Vector2 m_MouseLookRawMove = Vector2.zero;

		protected List<Vector2> m_MouseLookSmoothBuffer = new List<Vector2>();

		protected int m_LastMouseLookFrame = -1;

		protected Vector2 m_CurrentMouseLook = Vector2.zero;

		protected Vector2 m_MoveVector = Vector2.zero;

		public bool hasTarget;

		public static bool invertMouse = false;

		/// <summary>
		/// These statics are shared by every instance and also scale the auto-aim pull against the
		/// mouse.
		/// </summary>
		public static float sensitivityX = 1f;

		public static float sensitivityY = 1f;

		public static float sensitivityXfactor = 1f;

		public static float sensitivityYfactor = 1f;

		public static InputController instance;

		private AvatarManager avatarManager;

		private ZombieManager zombieManager;

		private RaycastManager raycastManager;

		public bool aimInverse;

		public bool isSprint;

		private float shootAnimationCooldown;

		/// <summary>
		/// Look change for this frame in degrees, added to yaw (x) and pitch (y).
		/// </summary>
		public Vector2 inputOffset = Vector2.zero;

		private List<Vector3> targetPositions = new List<Vector3>(24);

		private InputController.HitComparer hitComparer = new InputController.HitComparer();

		public float aimSpeed = 5f;

		public float aimFactor = 0.1f;

		/// <summary>
		/// Largest angle in degrees at which auto-aim will pull.
		/// </summary>
		public float aimLimit = 20f;

		public bool canSprint = true;

		/// <summary>
		/// The tangent of a fixed angle; it sets each target's angular radius in ProcessAim.
		/// </summary>
		private float tgA = Mathf.Tan(0.9599311f);

		/// <summary>
		/// Orders raycast hits by ascending distance.
		/// </summary>
		private class HitComparer : IComparer<RaycastHit>
		{
			public int Compare(RaycastHit a, RaycastHit b)
			{
				if (a.distance > b.distance)
				{
					return 1;
				}
				if (a.distance < b.distance)
				{
					return -1;
				}
				return 0;
			}
		}
	}
}
