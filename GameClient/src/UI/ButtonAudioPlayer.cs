/*
 * Plays a named UI sound on each click of the Button that the object must carry; subclasses name
 * the sound, which is read anew on every click.
 */
using UnityEngine;
using UnityEngine.UI;
using GameClient.Audio;

namespace GameClient.UI
{
    [RequireComponent(typeof(Button))]
    public abstract class ButtonAudioPlayer:MonoBehaviour
    {
        protected abstract string SoundName { get; }
        
        void Awake()
        {
            GetComponent<Button>().onClick.AddListener(() =>
                AudioManager.PlayUISound(SoundName)
                );
        }
    }
}
