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
    public static AvatarDescription victim;
    private Transform m_Transform;

    public bool isEnemy
    {
      get
      {
        return this.isEnemyForLocalClient;
      }
      set
      {
        if (AvatarDescription.victim == (Object) this)
          AvatarDescription.victim = (AvatarDescription) null;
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
        return (Object) this == (Object) AvatarDescription.victim;
      }
      set
      {
        if ((Object) this == (Object) AvatarDescription.victim && !value)
        {
          this.SetSilhouetteShader();
          AvatarDescription.victim = (AvatarDescription) null;
        }
        else
        {
          if (!((Object) this != (Object) AvatarDescription.victim & value))
            return;
          if ((Object) AvatarDescription.victim != (Object) null)
            AvatarDescription.victim.SetSilhouetteShader();
          AvatarDescription.victim = this;
          this.SetFillShader();
        }
      }
    }

    public Transform HeadBone { get; set; }

    public Transform Transform
    {
      get
      {
        if (this.m_Transform == null)
          this.m_Transform = this.transform;
        return this.m_Transform;
      }
    }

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
    private const float StepDistanceSq = 1f;
    private bool isLeftStep;
    private Vector3 lastStepPos;

    private void Start()
    {
      this.lastStepPos = ((Component) this).transform.position;
    }

    private void Update()
    {
      if (!this.isLocalAvatar)
      {
        this.Transform.localPosition = this.gsPosition;
        this.targetRotation = this.gsRotation;
        this.Transform.localRotation = this.currentRotation;
      }
      // тут расчитывается абсолютная дистанция шага ( по модулю )
      if ((double) (((Component) this).transform.position - this.lastStepPos).sqrMagnitude <= 1.0)
        return;
      this.lastStepPos = ((Component) this).transform.position;
      this.isLeftStep = !this.isLeftStep;
      RaycastHit hit;
      if (!UnityEngine.Physics.Raycast(new Ray(((Component) this).transform.position + new Vector3(0.0f, 1f, 0.0f), Vector3.down), out hit, 2f, 1) || !((Object) hit.collider.sharedMaterial != (Object) null))
        return;
      AudioManager.PlayStepSoundEffect(((Component) this).transform.position, ((Object) hit.collider.sharedMaterial).name, this.isLeftStep, this.isLocalAvatar);
    }
  }
}
