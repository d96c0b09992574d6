/*
 * Drives a chest-opening effect made of animators, particle systems, two toggled child objects and
 * a looping welding sound. PlayOpenAnimation starts everything and sets a countdown from the first
 * animator's current clip length. Update then counts that timer down each frame: below 1.9 seconds
 * it plays the open sound once and releases the welding sound, and at zero it raises
 * OnAnimationComplete. SkipAnimation jumps the animators to their end and zeroes the timer, so the
 * next Update finishes the sequence. Awake must bind the components before StopAnimation hides
 * them and before the cap's rest rotation is captured for SetDefaultState.
 */
namespace GameClient.UI.MainMenu.Views {
	using UnityEngine;
	
	using System;
	using GameClient.Audio;
	using GameClient.Resources;
	
	public class ChestModelAnimationsManager : MonoBehaviour {
		/// <summary>
		/// Invoked from Update once the countdown reaches zero, after isPlaying has already been
		/// cleared.
		/// </summary>
		public System.Action OnAnimationComplete { get; set; }
		
		/// <summary>
		/// Filled by BindComponents. All animators and particle systems are driven together; the
		/// slot counts must match the paths bound there.
		/// </summary>
		private Animator[] animators = new Animator[6];
		private GameObject[] gameObjects = new GameObject[2];
		private MeshRenderer[] chestRenderers = new MeshRenderer[2];
		private ParticleSystem[] particleSystems = new ParticleSystem[4];
		private Transform capTransform;
		private Quaternion capDefaultRotation;
		private bool isPlaying;
		/// <summary>
		/// Makes sure the open sound plays only once per run; it is cleared by PlayOpenAnimation
		/// and StopAnimation.
		/// </summary>
		private bool openSoundPlayed = false;
		/// <summary>
		/// Seconds left until completion. Update counts it down only while isPlaying is set.
		/// </summary>
		private float playingTimeLeft;
		private Material chestMaterial;
		
		private AudioHandle weldingAudioHandle;
		
		public void PlayOpenAnimation() {
			this.isPlaying = true;
			this.openSoundPlayed = false;
			// The run length is the first animator's current clip on layer 0. That layer must have
			// a clip, or indexing [0] throws. For example, a 3.0 s clip plays the open sound at
			// about 1.1 s and completes at 3.0 s.
			this.playingTimeLeft = this.animators[0].GetCurrentAnimatorClipInfo(0)[0].clip.length;

			
			var buyAudioClipHandle = AudioClipStore.Add(MainMenuSoundNames.GetSoundName(MainMenuSoundNames.SoundType.ChestWelding), ResourceType.General, 1, false);
			this.weldingAudioHandle = new SingleAudioHandle (
					  buyAudioClipHandle
					, MixerGroupManager.GetGroup(MixerGroupManager.Group.UI)
					);
			
			new AudioEvent2D(this.weldingAudioHandle);
			// This handle stays alive until Update releases it, either when the open sound fires
			// or on the first frame after playing stops.
			this.weldingAudioHandle.Play(true);

			
			for (var i = 0; i < this.animators.Length; ++i) {
				this.animators[i].StartPlayback();
				// Rebind resets each animator to its default bindings, so the clips restart from
				// the beginning.
				this.animators[i].Rebind();
			}
			
			for (var i = 0; i < this.particleSystems.Length; ++i) {
				// Clear drops leftover particles from a previous run before playing again.
				this.particleSystems[i].Clear();
				this.particleSystems[i].Play(true);
			}
			
			for (var i = 0; i < this.gameObjects.Length; ++i) {
				this.gameObjects[i].SetActive(true);
			}
		}
		
		public void SkipAnimation() {
			// With the timer at zero, the next Update sees isPlaying still set. It plays the open
			// sound if that hasn't fired yet, and raises completion in the same frame.
			this.playingTimeLeft = 0.0f;
			
			for (var i = 0; i < this.animators.Length; ++i) {
				// Restarts the current layer-0 state at normalized time 1.0, which shows its final
				// frame.
				this.animators[i].Play(this.animators[i].GetCurrentAnimatorStateInfo(0).fullPathHash, 0, 1.0f);		
			}
						
			for (var i = 0; i < this.particleSystems.Length; ++i) {
				this.particleSystems[i].Stop();
				this.particleSystems[i].Clear();
			}
		}
		
		public void SetDefaultState() {
			this.StopAnimation();
			// Restores the cap rotation recorded in Awake, undoing any rotation the animation left
			// behind.
			this.capTransform.rotation = this.capDefaultRotation;
		}
		
		public bool GetIsPlaying() {
			return this.isPlaying;
		}
		
		public void SetChestMaterial(Material chestMaterial) {
			for (var i = 0; i < this.chestRenderers.Length; ++i) {
				this.chestRenderers[i].material = chestMaterial;
			}
		}
		
		private void StopAnimation() {
			this.isPlaying = false;
			this.openSoundPlayed = false;

			for (var i = 0; i < this.gameObjects.Length; ++i) {
				this.gameObjects[i].SetActive(false);
			}
			
			for (var i = 0; i < this.animators.Length; ++i) {
				this.animators[i].Rebind();
				this.animators[i].StopPlayback();
			}
			
			for (var i = 0; i < this.particleSystems.Length; ++i) {
				this.particleSystems[i].Stop(true);
			}
		}
		
		private void Awake() {
			// This material is stored here, but chest renderers only change through
			// SetChestMaterial.
			this.chestMaterial = Resources.Load<Material>("Materials/Item_box_v1");
			this.BindComponents();
			this.StopAnimation();
			// This runs after StopAnimation, so the recorded rotation is the pose after Rebind.
			this.capDefaultRotation = this.capTransform.rotation;
		}
		
		private void BindComponents() {
			this.chestRenderers[0] = this.transform.FindChildComponent<MeshRenderer>("Item_box/Item_box_v1/Object001");
			this.chestRenderers[1] = this.transform.FindChildComponent<MeshRenderer>("Item_box/Item_box_v1/Object002_LP");
			
			this.animators[0] = this.transform.FindChildComponent<Animator>("Item_box/Item_box_v1/Object001");
			this.animators[1] = this.transform.FindChildComponent<Animator>("Item_box/Item_box_v1/Object001/Shape001 (1)");
			this.animators[2] = this.transform.FindChildComponent<Animator>("Item_box/Item_box_v1/Object002_LP/Shape001");
			this.animators[3] = this.transform.FindChildComponent<Animator>("Argon_welding_v1");
			this.animators[4] = this.transform.FindChildComponent<Animator>("Argon_welding_v2");
			this.animators[5] = this.transform.FindChildComponent<Animator>("Argon_welding_v3");
			
			this.gameObjects[0] = this.transform.Find("Item_box/Item_box_v1/Object001/Shape001 (1)").gameObject;
			this.gameObjects[1] = this.transform.Find("Item_box/Item_box_v1/Object002_LP/Shape001").gameObject;
			
			this.particleSystems[0] = this.transform.FindChildComponent<ParticleSystem>("Line_smoke");
			this.particleSystems[1] = this.transform.FindChildComponent<ParticleSystem>("Argon_welding_v3/Open_box_FX_small");
			this.particleSystems[2] = this.transform.FindChildComponent<ParticleSystem>("Argon_welding_v2/Open_box_FX_small");
			this.particleSystems[3] = this.transform.FindChildComponent<ParticleSystem>("Argon_welding_v1/Open_box_FX_small");
			
			// The cap shares its path with chestRenderers[0] and animators[0].
			this.capTransform = this.transform.Find("Item_box/Item_box_v1/Object001");
		}
		
		private void Update() {
			// Releases the welding sound on the first frame after playing stops, whether through
			// completion or StopAnimation.
			if(this.weldingAudioHandle != null && !this.isPlaying) {
				this.weldingAudioHandle.Reset();
				this.weldingAudioHandle = null;
			}
			
			// With a 3.0 s run, this fires on the first frame the timer drops below 1.9, about 1.1
			// s in.
			if (this.isPlaying && !this.openSoundPlayed && this.playingTimeLeft < 1.9f) {
				this.openSoundPlayed = true;
				AudioManager.PlayUISound(MainMenuSoundNames.GetSoundName(MainMenuSoundNames.SoundType.ChestOpen));
				
				if (this.weldingAudioHandle != null) {
					this.weldingAudioHandle.Reset();
					this.weldingAudioHandle = null;
				}
			}
			
			// The timer is decremented only while playing, because && short-circuits.
			if (this.isPlaying && (this.playingTimeLeft -= Time.deltaTime) <= 0.0f) {
				this.isPlaying = false;
				this.OnAnimationComplete.Invoke();
			}
		}
	}
}
