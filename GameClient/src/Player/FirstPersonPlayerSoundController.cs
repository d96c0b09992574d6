/*
 * The first-person variant plays jump, landing, damage and death sounds at the listener through
 * first-person mixer groups. It adds breathing: a breath loop runs while hp is below 10% of maxHp
 * and is finished otherwise. A breath-out plays on the frame health climbs back to full. Death
 * finishes the breath loop before the death sound starts.
 */
using Common.Game;
using GameClient.Audio;

namespace GameClient.Player
{
    /// <summary>
    /// Эта штука управляет звуком первого лица
    /// </summary>
    public class FirstPersonPlayerSoundController : PlayerSoundController
    {
        private LoopAudioHandle breathHandle;
        private AudioEvent breathClip;
        private AudioEvent breathOutClip;
        
        protected override void HealthUpdate(Common.Game.Health health)
        {
            base.HealthUpdate(health);

            // The base Update calls this every frame. Example: with maxHp 100 the threshold is 10,
            // so hp 9 calls Play on each frame and hp 10 finishes the loop.
            if (health.hp <  health.maxHp * 0.1f)
            {
                breathClip.AudioHandle.Play();
            }
            else
            {
                breathHandle.FinishLoop();
            }
        }

        protected override void HealthChanged(Health health, int oldHp)
        {
            base.HealthChanged(health, oldHp);

            // HealthChanged only runs when hp differs from the previous frame, so this fires once
            // when hp reaches maxHp.
            if (health.hp == health.maxHp)
            {
                breathOutClip.AudioHandle.Play();
            }
        }
    
        void OnDestroy()
        {
            breathHandle.FinishLoop();
        }

        /// <summary>
        /// Replaces the base setup without calling it. Awake has already created jumpHandle and
        /// landinfHandle before this runs.
        /// </summary>
        protected override void InitSound()
        {
            jumpHandle.MixerGroup = MixerGroupManager.GetFirstPersonGroup(MixerGroupManager.Group.Jump);
            landinfHandle.MixerGroup = MixerGroupManager.GetFirstPersonGroup(MixerGroupManager.Group.Jump);
            breathHandle = new LoopAudioHandle(AudioClipStore.Add("player_breathe", Resources.ResourceType.General, 1), MixerGroupManager.GetGroup(MixerGroupManager.Group.ReceiveDamage));
            // Wraps the same handle as the loop, so playing breathClip starts the loop that
            // FinishLoop later ends.
            breathClip = new AudioEvent3DListener(breathHandle);
            breathOutClip = new AudioEvent3DListener(new MultipleAudioHandle(AudioClipStore.Add("player_breathe_out", Resources.ResourceType.General, 1), MixerGroupManager.GetGroup(MixerGroupManager.Group.ReceiveDamage)));
            jumpSound = new AudioEvent3DListener(jumpHandle);
            landingSound = new AudioEvent3DListener(landinfHandle);
            receiveDamageSound = new AudioEvent3DListener(new MultipleAudioHandle(AudioClipStore.Add("receive_damage", Resources.ResourceType.General, 1), MixerGroupManager.GetGroup(MixerGroupManager.Group.ReceiveDamage)));
            // Uses a single handle here, where the third-person version uses a multiple handle.
            deathSound = new SingleAudioHandle(AudioClipStore.Add("player_death", Resources.ResourceType.General, 3), MixerGroupManager.GetFirstPersonGroup(MixerGroupManager.Group.PlayerDeath));
        }

        public override void PlayDeathSound()
        {
            breathHandle.FinishLoop();
            // Wraps deathSound in a new listener event on each call.
            AudioEvent3DListener.Create(deathSound).AudioHandle.Play();
        }
    }
}
