/*
 * Plays one avatar's jump, landing and damage sounds from the game state. Awake finds the
 * AvatarDescription, creates the jump and landing handles, then calls the virtual InitSound, which
 * sets mixer routing and sound events. Each Update reads the avatar's health row and passes it to
 * HealthUpdate on every frame and to HealthChanged when hp differs from the last frame. It then
 * compares ground state with the previous frame to detect jumps and landings. The base version
 * plays sounds on the avatar's object through third-person mixer groups, and plays the damage
 * sound only for the local avatar.
 */
using Common;
using Common.Game;
using GameClient.Audio;
using UnityEngine;

namespace GameClient.Player
{
    /// <summary>
    /// Контроллер, который позволяет на клиенте управлять звуками игрока ( прыжок / приземление )
    /// </summary>
    public class PlayerSoundController : MonoBehaviour
    {
        /// <summary>
        /// -1 means no health has been seen yet, so the first reading sets a baseline without
        /// firing HealthChanged.
        /// </summary>
        private int lastHp = -1;
        protected AvatarDescription avatarDescription;
        protected CharacterState prevCharState;
        protected AudioEvent jumpSound;
        protected AudioEvent landingSound;
        protected MultipleAudioHandle jumpHandle;
        protected MultipleAudioHandle landinfHandle;
        /// <summary>
        /// Получение урона.
        /// </summary>
        protected AudioEvent receiveDamageSound;
        protected AudioHandle deathSound;

        protected virtual void Awake()
        {
            avatarDescription = GetComponent<AvatarDescription>();
            // Both handles start without a mixer group. InitSound assigns one right after.
            jumpHandle = new MultipleAudioHandle(AudioClipStore.Add("jump", Resources.ResourceType.General, 1), null);
            landinfHandle = new MultipleAudioHandle(AudioClipStore.Add("landing", Resources.ResourceType.General, 1), null);
            // Runs last, so overrides can rely on avatarDescription and both handles.
            InitSound();
        }

        protected virtual void Update()
        {
            GameStateTables tables = GameMatch.instance.gamestate.tables;
            // Without a health row the whole frame is skipped, including the ground checks and the
            // prevCharState update.
            if (!tables.health.Exists(avatarDescription.id)) return;

            Health health = tables.health.GetCopy(avatarDescription.id);
            HealthUpdate(health);

            // Только что загружен
            if (lastHp == -1)
            {
                // The first frame also returns before the ground checks.
                lastHp = health.hp;
                return;
            }

            // Изменение здоровья
            if (health.hp != lastHp)
            {
                HealthChanged(health, lastHp);
                lastHp = health.hp;
            }

            // Опрашиваем состояние игрока на предмет проигрывания звуков ( для прыжка, и приземления )
            if (prevCharState.ground == CharacterState.Ground.on &&
                avatarDescription.characterState.ground == CharacterState.Ground.off)
            {
                if (avatarDescription.characterState.whyInAir == CharacterState.AirReason.jump)
                {
                    jumpSound.AudioHandle.Play();
                }
            }

            // A landing is a move from just or off to on. Example: off then on plays the sound,
            // while on then on does not.
            if (prevCharState.ground == CharacterState.Ground.just ||
                prevCharState.ground == CharacterState.Ground.off)
            {
                if (avatarDescription.characterState.ground == CharacterState.Ground.on)
                {
                    landingSound.AudioHandle.Play();
                }
            }

            // Stored after both checks, so the next frame compares against this frame.
            prevCharState = avatarDescription.characterState;
        }

        /// <summary>
        /// Инициализация аудиоэффектов
        /// </summary>
        protected virtual void InitSound()
        {
            jumpHandle.MixerGroup = MixerGroupManager.GetThirdPersonGroup(MixerGroupManager.Group.Jump);
            landinfHandle.MixerGroup = MixerGroupManager.GetThirdPersonGroup(MixerGroupManager.Group.Jump);
            jumpSound = new AudioEvent3DParent(jumpHandle, gameObject);
            landingSound = new AudioEvent3DParent(landinfHandle, gameObject);
            receiveDamageSound = new AudioEvent3DParent(new MultipleAudioHandle(AudioClipStore.Add("receive_damage", Resources.ResourceType.General, 1), MixerGroupManager.GetGroup(MixerGroupManager.Group.ReceiveDamage)), gameObject);
            deathSound = new MultipleAudioHandle(AudioClipStore.Add("player_death", Resources.ResourceType.General, 3), MixerGroupManager.GetThirdPersonGroup(MixerGroupManager.Group.PlayerDeath));
        }

        protected virtual void HealthUpdate(Health health)
        {
            
        }
    
        /// <summary>
        /// Здоровье изменилось
        /// </summary>
        protected virtual void HealthChanged(Health health, int oldHp)
        {
            // Only a drop in hp on the local avatar plays the sound. Example: 80 to 65 plays it,
            // 65 to 80 does not.
            if (oldHp > health.hp && avatarDescription.id == GameMatch.instance.localAvatarID)
            {
                receiveDamageSound.AudioHandle.Play();
            }
        }

        /// <summary>
        /// Воспроизвести звуки смерти. Для любого игрока.
        /// </summary>
        public virtual void PlayDeathSound()
        {
            // Plays at the avatar's current position.
            AudioEvent3DPos.Create(deathSound, transform.position).AudioHandle.Play();
        }
    }
}
