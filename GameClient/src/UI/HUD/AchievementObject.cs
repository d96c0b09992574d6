/*
 * Wraps an achievement icon: Awake caches the child AchievementImage and the Animator, and
 * PlayGlowAnimation resets and re-enables the Animator before firing its Play trigger.
 */
using UnityEngine;
using UnityEngine.UI;
using GameClient.UI.MainMenu;

namespace GameClient.UI.HUD {

[RequireComponent(typeof(AnimatorEventFunctions))]
public sealed class AchievementObject : MonoBehaviour 
{
	public Image Image { get; private set; }
    private Animator animator;

    public void PlayGlowAnimation()
    {
        animator.Rebind();
        animator.enabled = true;
        animator.SetTrigger("Play");
    }

    private void Awake()
    {
        Image = transform.Find("AchievementImage").GetComponent<Image>();
        animator = GetComponent<Animator>();
		
    }
}
}
