/*
 * Drives an experience bar on a CanvasGroup that starts hidden. Awake copies the level-up
 * experience thresholds from ItemsManager, Init sets the start value and level label, and
 * PlayFillAnimation animates from the start experience to the result experience. Each progress
 * callback relabels the level and passes it on through onLevelSwitch. Init must run before
 * PlayFillAnimation because it stores the two values the fill uses.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using GameClient.UI.MainMenu;

namespace GameClient.UI.HUD
{
[RequireComponent(typeof(Animation))]
[RequireComponent(typeof(CanvasGroup))]
public sealed class LevelProgressbarObject : MonoBehaviour
{
    private AnimatedProgressbarRadial progressbar;
    private Animation anim;
    private CanvasGroup canvasGroup;
    private Text levelText;

    /// <summary>
    /// Invoked with the level computed from each experience value the fill reports.
    /// </summary>
    public Action<int> onLevelSwitch;

    private int startXp;
    private int resultXp;
    private float[] levelupBorders;

    public float SpawnAnimLength
    {
        get
        {
            // Clip lengths are looked up by the names of CommonAnimations values, so the Animation
            // must contain clips with those names.
            return anim[CommonAnimations.ShowCanvasGroupScale.ToString()].length;
        }
    }

    public float HideAnimLength
    {
        get
        {
            return anim[CommonAnimations.HideCanvasGroupScale.ToString()].length;
        }
    }

    public void PlayShowAnim()
    {
        anim.PlayQueued(CommonAnimations.ShowCanvasGroupScale.ToString(), QueueMode.PlayNow);
    }

    public void Init(int startExperience, int resultExperience)
    {
        progressbar.Set(startExperience, levelupBorders);

        levelText.text = GetLevelByExperience(startExperience).ToString();

        startXp = startExperience;
        resultXp = resultExperience;
    }

    public void PlayFillAnimation()
    {
        progressbar.ShowFillAnim(startXp, resultXp, (experience) =>
        {
            int i = GetLevelByExperience((int)experience);
            levelText.text = i.ToString();
            if (onLevelSwitch != null) onLevelSwitch(i);
        }, levelupBorders);
    }

    public void PauseFillAnimation()
    {
        progressbar.PauseFillAnimation();
    }

    public void ContinueFillAnimation()
    {
        progressbar.ContinueFillAnimation();
    }

    public void Hide()
    {
        anim.PlayQueued(CommonAnimations.HideCanvasGroupScale.ToString(), QueueMode.PlayNow);
    }

    private void Awake()
    {
        progressbar = transform.FindChildComponent<AnimatedProgressbarRadial>("AnimatedProgressbarObject");
        anim = GetComponent<Animation>();
        canvasGroup = GetComponent<CanvasGroup>();
        levelText = transform.FindChildComponent<Text>("Text");
        canvasGroup.alpha = 0f;
        canvasGroup.blocksRaycasts = false;

        if (ItemsManager.Instance != null)
        {
            levelupBorders = new float[ItemsManager.Instance.LevelUpRequirements.Length];

            for (int i = 0; i < levelupBorders.Length; i++)
            {
                levelupBorders[i] = ItemsManager.Instance.LevelUpRequirements[i].experienceRequirement;
            }
        }
        else
        {
            // Without ItemsManager the thresholds array stays null and an error is logged.
            ClientMonitor.logger.Error(Common.Debug.LogTag.CommonFacade, "AwardManager.Instance == null", 0);
        }
    }
    
    /// <summary>
    /// Returns the index of the last requirement whose threshold is at or below experience, or 1 if
    /// none is; e.g. thresholds 0, 100, 300 with 150 experience give 1, and 300 experience gives 2.
    /// </summary>
    private int GetLevelByExperience(int experience)
    {
        int level = 1;

        var array = ItemsManager.Instance.LevelUpRequirements;
        for (int i = 0; i < array.Length; i++)
        {
            if(experience >= array[i].experienceRequirement)
                level = i;
        }

        return level;
    }
}
}
