/*
 * Plays one clip on the attached Animation component and times it with its own countdown in Update
 * instead of asking the animation. When the time runs out, Stop runs the completion callback and
 * removes the clip. OnPrefabHide clears the callback and sprite so a pooled instance is reused
 * without leftovers.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace GameClient.UI.MainMenu.Views
{
    [RequireComponent(typeof(Animation))]
    [RequireComponent(typeof(CanvasGroup))]
    [RequireComponent(typeof(Image))]
    public sealed class AnimationEffectsHandler : MonoBehaviour, IPrefabButton
    {
        Image image;
        Animation anim;

        float playTimeLeft;
        bool isPlaying;
        Action onComplete;

        Transform IPrefabButton.Transform { get { return transform; } }

        /// <summary>
        /// The clip is registered under its own name and replaces any queued playback; the callback
        /// is kept until Stop or OnPrefabHide.
        /// </summary>
        public void Play(AnimationClip clip, Action onFinish = null)
        {
            isPlaying = true;
            playTimeLeft = clip.length;

            anim.AddClip(clip, clip.name);
            anim.clip = clip;
            anim.PlayQueued(clip.name, QueueMode.PlayNow);

            onComplete = onFinish;
        }

        public void Stop()
        {
            isPlaying = false;
            playTimeLeft = 0;

            if (onComplete != null)
                onComplete();
            
            if (anim.clip != null)
                anim.RemoveClip(anim.clip);
            anim.clip = null;
        }

        public bool GetIsPlaying()
        {
            return isPlaying;
        }

        void Awake()
        {
            image = GetComponent<Image>();
            anim = GetComponent<Animation>();
        }

        /// <summary>
        /// Countdown example: a 0.5 s clip stops on the first frame where the summed deltaTime
        /// reaches 0.5.
        /// </summary>
        void Update()
        {
            if (isPlaying)
                if ((playTimeLeft -= Time.deltaTime) <= 0)
                    Stop();
        }

        public void OnPrefabHide()
        {
            onComplete = null;
            image.sprite = null;
        }
    }
}
