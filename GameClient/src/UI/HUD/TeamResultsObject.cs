/*
 * Shows the final score of each team. Show writes the allies' and enemies' points and plays the
 * scale-in clip, and Hide plays the scale-out clip. Awake caches the Animation, both texts and the
 * length of the show clip, which is exposed as SpawnAnimLength.
 */
using GameClient.UI.MainMenu;
using UnityEngine;
using UnityEngine.UI;

namespace GameClient.UI.HUD
{
    [RequireComponent(typeof(Animation))]
    public sealed class TeamResultsObject : MonoBehaviour
    {
        private Animation anim;
        private Text alliesScoreText;
        private Text enemiesScoreText;
        private float spawnAnimLength;

        public float SpawnAnimLength
        {
            get { return spawnAnimLength; }
        }

        public void Show(int alliesPoints, int enemiesPoints)
        {
            alliesScoreText.text = alliesPoints.ToString();
            enemiesScoreText.text = enemiesPoints.ToString();
            // QueueMode.PlayNow starts the clip immediately instead of waiting for clips already
            // queued.
            anim.PlayQueued(CommonAnimations.ShowCanvasGroupScale.ToString(), QueueMode.PlayNow);
        }

        public void Hide()
        {
            anim.PlayQueued(CommonAnimations.HideCanvasGroupScale.ToString(), QueueMode.PlayNow);
        }

        private void Awake()
        {
            anim = GetComponent<Animation>();
            alliesScoreText = transform.FindChildComponent<Text>("AlliesPointsText");
            enemiesScoreText = transform.FindChildComponent<Text>("EnemiesPointsText");
            spawnAnimLength = anim[CommonAnimations.ShowCanvasGroupScale.ToString()].length;
        }
    }
}
