/*
 * Data describing how a weapon model is placed and presented: first- and third-person default
 * poses, three sway tunings, resource names for models, animations, shot effects, tracers and
 * shells, hand IK targets, and sound names. The nested WeaponSwaySettings and WeaponShotEffect
 * classes group settings that are used several times. String, array and object fields start as
 * empty strings, empty arrays or new instances, so none of them is null on a freshly constructed
 * object.
 */
using UnityEngine;
using System;

namespace GameClient.Inventory.Weapons
{
	public class WeaponModelDescription
	{
		public static readonly Type[] ExtraTypes = new Type[] { typeof(WeaponModelDescription), typeof(Vector3), typeof(Quaternion), typeof(WeaponShotEffect), typeof(WeaponSwaySettings) };

		/// <summary>
		/// Tuning for one sway profile: springs, look, strafe and fall sway, shake, bob, step
		/// forces, second-spring offsets and recoil. All fields are value types, and inited starts
		/// false.
		/// </summary>
		public class WeaponSwaySettings
		{
			public bool inited;
			public float ZScale = 1;
			public float StepMinVelocity;
			/// <summary>
			/// These ratios are evaluated in float because the divisor has the f suffix: 100 /
			/// 10000f is 0.01 and 25 / 100f is 0.25, while 100 / 10000 without the suffix would be
			/// integer division giving 0.
			/// </summary>
			public float PositionSpringStiffness = 100 / 10000f;
			public float PositionSpringDamping = 25 / 100f;
			public float PositionPivotSpringStiffness = 100 / 10000f;
			public float PositionPivotSpringDamping = 25 / 100f;
			/// <summary>
			/// Evaluates to (0.5, 0.75, 0.5).
			/// </summary>
			public Vector3 PositionWalkSlide = new Vector3(50 / 100f, 75 / 100f, 50 / 100f);
			public Vector3 PositionPivot = Vector3.zero;
			public Vector3 RotationPivot = Vector3.zero;
			public float PositionInputVelocityScale = 1f;
			public float PositionMaxInputVelocity = 25f;
			public float RotationSpringStiffness = 100 / 10000f;
			public float RotationSpringDamping = 25 / 100f;
			public float RotationPivotSpringStiffness = 100 / 10000f;
			public float RotationPivotSpringDamping = 25 / 100f;
			/// <summary>
			/// Look sway is (1, 0.7, 0), strafe sway (0.3, 1, 1.5) and fall sway (1, -0.5, -3).
			/// </summary>
			public Vector3 RotationLookSway = new Vector3(100 / 100f, 70 / 100f, 0);
			public Vector3 RotationStrafeSway = new Vector3(30 / 100f, 100 / 100f, 150 / 100f);
			public Vector3 RotationFallSway = new Vector3(100 / 100f, -50 / 100f, -300 / 100f);
			public float RotationInputVelocityScale = 1f;
			public float RotationMaxInputVelocity = 15f;
			public float StepRotationBalance;
			/// <summary>
			/// ShakeSpeed is 0.05 and ShakeAmplitude is (0.25, 0, 2).
			/// </summary>
			public float ShakeSpeed = 50 / 1000f;
			public Vector3 ShakeAmplitude = new Vector3(250 / 1000f, 0, 2000 / 1000f);
			/// <summary>
			/// These are Vector4 values with only x and y set: rate (0.9, 0.45, 0, 0) and amplitude
			/// (0.35, 0.5, 0, 0).
			/// </summary>
			public Vector4 BobRate = new Vector4(900 / 1000f, 450 / 1000f, 0, 0);
			public Vector4 BobAmplitude = new Vector4(350 / 1000f, 500 / 1000f, 0, 0);
			public float BobInputVelocityScale = 1;
			public float BobMaxInputVelocity = 100;

			/// <summary>
			/// -120 / 100000f is -0.0012 on y and z; the rotation force starts at zero.
			/// </summary>
			public Vector3 StepPositionForce = new Vector3(0, -120 / 100000f, -120 / 100000f);
			public Vector3 StepRotationForce = new Vector3(0, 0f, 0);
			public int StepSoftness = 4;
			public float StepPositionBalance;
			public float StepForceScale = 1f;

			/// <summary>
			/// The offset is (0.15, -0.15, -0.15); the second springs take stiffness 0.95 as a
			/// literal rather than as a ratio.
			/// </summary>
			public Vector3 PositionOffset = new Vector3(150 / 1000f, -150 / 1000f, -150 / 1000f);
			public float PositionSpring2Stiffness = 0.95f;
			public float PositionSpring2Damping = 25 / 100f;

			public Vector3 RotationOffset = Vector3.zero;
			public float RotationSpring2Stiffness = 0.95f;
			public float RotationSpring2Damping = 25 / 100f;

			/// <summary>
			/// Recoil defaults: position (0, 0, -0.035), rotation -10 on x, and a dead zone of 0.5.
			/// </summary>
			public Vector3 MotionPositionRecoil = new Vector3(0, 0, -35 / 1000f);
			public Vector3 MotionRotationRecoil = new Vector3(-10, 0f, 0);
			public float MotionRotationRecoilDeadZone = .5f;
		}

		/// <summary>
		/// Names an effect resource and where to place it, by a transform path plus a position and
		/// rotation; both strings start empty. It is the only nested class here marked
		/// Serializable.
		/// </summary>
		[Serializable]
		public class WeaponShotEffect
		{
			public string resourceName = "";
			public string transformPath = "";
			public Vector3 position;
			public Quaternion rotation;
		}

		/// <summary>
		/// Default weapon poses. Unless they are assigned, these Quaternion fields hold all-zero
		/// components, not Quaternion.identity.
		/// </summary>
		public Vector3 firstPersonDefaultPos;
		public Quaternion firstPersonDefaultRot;
		public Vector3 thirdPersonDefaultWeaponPos;
		public Quaternion thirdPersonDefaultWeaponRot;

		/// <summary>
		/// These are three separate instances, so changing one tuning leaves the other two
		/// untouched.
		/// </summary>
		public WeaponSwaySettings walkSway = new WeaponSwaySettings();
		public WeaponSwaySettings aimSway = new WeaponSwaySettings();
		public WeaponSwaySettings strafeSway = new WeaponSwaySettings();

		public int weaponType;

		public string firstPersonWeaponModelResourceName = "";
		public string firstPersonWeaponAnimationResourceName = "";
		public string thirdPersonWeaponModelResourceName = "";
		public string cameraReloadAnimationResourceName = "";
		public string cameraReloadFullAnimationResourceName = "";
		public string thirdPersonWeaponTransformPath = "";
		public WeaponShotEffect firstPersonShotEffect = new WeaponShotEffect();
		public WeaponShotEffect thirdPersonShotEffect = new WeaponShotEffect();
		public WeaponShotEffect firstPersonTracer = new WeaponShotEffect();
		public WeaponShotEffect thirdPersonTracer = new WeaponShotEffect();
		public WeaponShotEffect firstPersonShell = new WeaponShotEffect();
		public WeaponShotEffect thirdPersonShell = new WeaponShotEffect();
		public float shotEffectTime = 0.3f;
		public string firstPersonInAimShotEffect = "";

		/// <summary>
		/// For each hand: a transform path, an IK switch that starts off, and a target position and
		/// rotation.
		/// </summary>
		public string leftHandTransformPath = "";
		public bool enableLeftHandIk;
		public Vector3 leftHandPos;
		public Quaternion leftHandRot;
		public string rightHandTransformPath = "";
		public bool enableRightHandIk;
		public Vector3 rightHandPos;
		public Quaternion rightHandRot;
		public string weaponShowSoundEffect = "";
		public string weaponHideSoundEffect = "";
		public string weaponShotSoundEffect = "";
		public int weaponShotSoundEffectVariations = 1;

		/// <summary>
		/// An empty array, not null, so it can be iterated without a check.
		/// </summary>
		public string[] soundEvents = new string[0];

		/// <summary>
		/// The only bool field of this class that starts true.
		/// </summary>
		public bool trace = true;
	}
}
