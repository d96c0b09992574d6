/*
 * Holds the per-avatar values that the game state fills in, and uses them to drive how the avatar
 * looks and sounds. Remote avatars copy gsPosition and currentRotation onto their transform each
 * frame, while the local avatar is left in place. The isEnemy and isVictim setters switch shader
 * keywords on every entry of materials. A single static victim is shared by all instances, so at
 * most one avatar carries the fill look at a time. Update also plays alternating left and right
 * footstep sounds each time the avatar moves more than one unit from the last step point.
 */
using System.Collections.Generic;
using Common;
using Common.Game;
using UnityEngine;
using GameClient.Audio;
using GameClient.UI.HUD;

namespace GameClient.Player
{
  public class AvatarDescription : Character
  {
    public Vector3 gsPosition = Vector3.zero;
    public Quaternion gsRotation = Quaternion.identity;
    public Quaternion look = Quaternion.identity;
    public Vector3 velocity = Vector3.zero;
    public ulong currentWeapon;
    public ulong currentWeaponItemId;
    public CharacterState characterState;
    public Health health;
    public KnifeState.State knifeState;
    public GrenadeState.State grenadeState;
    public ChangingWeapon.State changingWeaponState;
    public Reloading.State reloadingState;
    public int reloadingEndTime;
    public int lastShotTime;
    public uint weaponAmmo;
    public uint weaponAmmoInInventory;
    public bool qteFight;
    public bool qteResult;
    public float raycastDot;
    public float range;
    public bool isVisible;
    public ulong clientID;
    public ulong team;
    public int lastShotTick;
    public int tick;
    public int nextTracerTick;
    public bool isLocalAvatar;
    public int weaponType;
    public bool isDefault;
    public bool isAlive;
    public List<Material> materials = new List<Material>();
    private bool isEnemyForLocalClient;
    public List<WeaponDescription> weaponDescriptions = new List<WeaponDescription>();
    public NickAbove nickAbove;
    public DeathMarker deathMarker;
    public Quaternion targetRotation;
    public Quaternion currentRotation;
    /// <summary>
    /// Shared by every avatar. The isVictim setter keeps it pointing at no more than one avatar,
    /// and the isEnemy setter clears it when it points at this one.
    /// </summary>
    public static AvatarDescription victim;
    private Transform m_Transform;

    public bool isEnemy
    {
      get
      {
        return this.isEnemyForLocalClient;
      }
      // Victim status is dropped first, even when the value does not change. Materials are only
      // switched on a real change: silhouette for an enemy, standard otherwise.
      set
      {
        if (AvatarDescription.victim == this)
          AvatarDescription.victim = null;
        if (this.isEnemyForLocalClient == value)
          return;
        this.isEnemyForLocalClient = value;
        if (this.isEnemyForLocalClient)
          this.SetSilhouetteShader();
        else
          this.SetStandardShader();
      }
    }

    public bool isVictim
    {
      get
      {
        return this == AvatarDescription.victim;
      }
      set
      {
        // Leaving victim status falls back to the silhouette keywords, not the standard ones.
        if (this == AvatarDescription.victim && !value)
        {
          this.SetSilhouetteShader();
          AvatarDescription.victim = null;
        }
        else
        {
          // The non-short-circuit & on two bools acts as a logical and, so this returns when the
          // avatar is already the victim or value is false. The previous victim is put back to
          // silhouette before this avatar takes the fill keywords.
          if (!(this != AvatarDescription.victim & value))
            return;
          if (AvatarDescription.victim != null)
            AvatarDescription.victim.SetSilhouetteShader();
          AvatarDescription.victim = this;
          this.SetFillShader();
        }
      }
    }

    public Transform HeadBone { get; set; }

    /// <summary>
    /// Caches the transform lookup on first use.
    /// </summary>
    public Transform Transform
    {
      get
      {
        if (this.m_Transform == null)
          this.m_Transform = this.transform;
        return this.m_Transform;
      }
    }

    /// <summary>
    /// Keyword states across these three helpers: SILHOUETTE alone gives silhouette, SILHOUETTE
    /// plus FILL gives fill, and neither gives standard.
    /// </summary>
    private void SetSilhouetteShader()
    {
      for (int index = 0; index < this.materials.Count; ++index)
      {
        Material material = this.materials[index];
        material.EnableKeyword("SILHOUETTE");
        material.DisableKeyword("FILL");
      }
    }

    private void SetFillShader()
    {
      for (int index = 0; index < this.materials.Count; ++index)
      {
        Material material = this.materials[index];
        material.EnableKeyword("SILHOUETTE");
        material.EnableKeyword("FILL");
      }
    }

    private void SetStandardShader()
    {
      for (int index = 0; index < this.materials.Count; ++index)
      {
        Material material = this.materials[index];
        material.DisableKeyword("SILHOUETTE");
        material.DisableKeyword("FILL");
      }
    }

    private const float StepDistance = 1f;
    /// <summary>
    /// This must stay the square of StepDistance, because it is compared against sqrMagnitude to
    /// avoid a square root.
    /// </summary>
    private const float StepDistanceSq = 1f;
    private bool isLeftStep;
    private Vector3 lastStepPos;

    private void Start()
    {
      this.lastStepPos = this.transform.position;
    }

    private void Update()
    {
      if (!this.isLocalAvatar)
      {
        // The game-state rotation goes only into targetRotation. The transform takes
        // currentRotation, so the visible turn depends on whatever updates currentRotation.
        this.Transform.localPosition = this.gsPosition;
        this.targetRotation = this.gsRotation;
        this.Transform.localRotation = this.currentRotation;
      }
      // тут расчитывается абсолютная дистанция шага ( по модулю )
      if ((this.transform.position - this.lastStepPos).sqrMagnitude <= StepDistanceSq)
        return;
      // Example: moving from (0,0,0) to (0.8,0,0.7) gives a sqrMagnitude of 0.64+0.49=1.13, which
      // is above 1, so a step fires and this becomes the new reference point.
      this.lastStepPos = this.transform.position;
      // The side flips even when the raycast below finds nothing, so left and right keep
      // alternating.
      this.isLeftStep = !this.isLeftStep;
      RaycastHit hit;
      // Casts from one unit above the position straight down for up to two units, against layer
      // mask 1 (layer 0 only). No hit, or a collider without a physic material, makes the step
      // silent.
      if (!UnityEngine.Physics.Raycast(new Ray(this.transform.position + new Vector3(0.0f, 1f, 0.0f), Vector3.down), out hit, 2f, 1) || hit.collider.sharedMaterial == null)
        return;
      // The physic material's name selects the surface sound.
      AudioManager.PlayStepSoundEffect(this.transform.position, hit.collider.sharedMaterial.name, this.isLeftStep, this.isLocalAvatar);
    }
  }
}
