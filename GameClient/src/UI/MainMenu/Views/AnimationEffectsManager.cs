/*
 * Loads every animation clip from a Resources folder into a name-keyed dictionary on Awake, then
 * plays them on pooled AnimationEffectsHandler objects. PlayAnim takes a handler from the pool,
 * parents it where the effect should appear, and chains its return to the pool after the caller's
 * callback.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace GameClient.UI.MainMenu.Views
{
    [RequireComponent(typeof(CanvasGroup))]
    public sealed class AnimationEffectsManager : MonoBehaviour
    {
        /// <summary>
        /// Pool of effect handlers, given this transform; new ones are empty game objects with the
        /// handler added, which brings its required Animation, CanvasGroup and Image along.
        /// </summary>
        PrefabButtonsManager<AnimationEffectsHandler> animationPrefabsManager;

        Dictionary<string, AnimationClip> clips = new Dictionary<string, AnimationClip>();

        const string EFFECTS_ANIMATIONS_PATH = "Animations/MainMenuEffects/";
        const string PARTICLES_PATH = "Particles/MainMenuEffects/";

        public AnimationEffectsHandler PlayAnim(string clipName, Transform parent, Action onComplete = null)
        {
            // An unknown name logs a warning and returns null, so callers must check the result.
            if (!clips.ContainsKey(clipName))
            {
                Debug.LogWarning("Clip '" + clipName + "' couldn't be find among the available");
                return null;
            }
                
            AnimationEffectsHandler animationHandler = animationPrefabsManager.Take();

            // Combined delegates run in order, so the caller's callback runs before the handler
            // returns to the pool; with a null callback only the return remains.
            onComplete += () => animationPrefabsManager.Hide(animationHandler);

            animationHandler.Play(clips[clipName], onComplete);

            // worldPositionStays is false, so the effect keeps its local layout under the new
            // parent.
            animationHandler.transform.SetParent(parent, false);

            return animationHandler;
        }

        void Awake()
        {
            Init();
        }

        void Init()
        {
            var canvasGroup = GetComponent<CanvasGroup>();
            // This object and its children stay invisible and do not block input.
            canvasGroup.alpha = 0;
            canvasGroup.blocksRaycasts = false;

            Func<AnimationEffectsHandler> onNeedNewItem =
                () => new GameObject("AnimationEffect", typeof(AnimationEffectsHandler)).GetComponent<AnimationEffectsHandler>();

            animationPrefabsManager = new PrefabButtonsManager<AnimationEffectsHandler>(this.transform, onNeedNewItem);

            var clipsArray = UnityEngine.Resources.LoadAll<AnimationClip>(EFFECTS_ANIMATIONS_PATH);
            for (int i = 0; i < clipsArray.Length; ++i)
            {
                // Clips with the same name overwrite each other, and the last one loaded wins.
                clips[clipsArray[i].name] = clipsArray[i];
            }
        }
    }
}
