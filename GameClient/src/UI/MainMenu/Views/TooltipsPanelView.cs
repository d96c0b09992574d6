/*
 * Shows one of two tooltips, a stats panel or a text panel, near the mouse with a fade-in, keeps
 * it following the cursor for showTime seconds, then fades both out. Each show call first zeroes
 * the other tooltip's alpha and stops all running coroutines, so only one fade-in and countdown
 * run at a time. The countdown coroutine repositions the visible tooltip each frame and ends by
 * calling HideTooltips, which is also the public way to dismiss them early.
 */
using System.Collections;
using Common;
using GameClient.UI.MainMenu.Controllers;
using UnityEngine;
using UnityEngine.UI;

namespace GameClient.UI.MainMenu.Views
{
  public class TooltipsPanelView : MonoBehaviour, IReferencingObject
  {
    public float showTime = 5f;
    const float offsetY = 20f;
    public float FadeTime;
    Color32 defaultTextColor = new Color32(153, 159, 164, 255);
    public Transform CanvasGoTransform;
    /// <summary>
    /// The tooltip the countdown keeps repositioning; each show call sets it.
    /// </summary>
    RectTransform visibleTooltipTransform;
    #region Tooltips
    //Common parameters
    GameObject statsTooltip;
    GameObject textTooltip;
    RectTransform statsTooltipTransform;
    RectTransform textTooltipTransform;
    //Show/Hide parameters
    CanvasGroup statsTooltipCanvasGroup;
    CanvasGroup textTooltipCanvasGroup;
    Coroutine countdownToHideCoroutine;
    //Base module
    Text textTooltipMessageLabel;
    #endregion
    #region Unity
    public void InitReferences()
    {

    }

    private void Awake()
    {
      // A FadeTime of zero is treated as unset and replaced by half a second, which also keeps the
      // fade steps from dividing by zero.
      if (FadeTime == 0)
      {
        FadeTime = 0.5f;
      }
      statsTooltip = transform.Find("StatsTooltip*").gameObject;
      statsTooltipTransform = statsTooltip.GetComponent<RectTransform>();
      statsTooltipCanvasGroup = transform.FindChildComponent<CanvasGroup>("StatsTooltip*");

      textTooltip = transform.Find("TextTooltipBack*").gameObject;
      textTooltipTransform = textTooltip.GetComponent<RectTransform>();
      textTooltipCanvasGroup = textTooltip.GetComponent<CanvasGroup>();
      textTooltipMessageLabel = textTooltip.transform.FindChildComponent<Text>("Text*");
    }

    void Start()
    {
      // Falls back to the main menu application's transform, whose x scale sizes the tooltips in
      // SetTooltipPosition.
      if (CanvasGoTransform == null && MainMenuApplication.Instance != null)
      {
        CanvasGoTransform = MainMenuApplication.Instance.transform;
      }
    }
    #endregion
    #region Stats tooltip
    public void ShowStatsTooltip(EquipItemStats stats1, EquipItemStats stats2)
    {
      if (textTooltipCanvasGroup.alpha != 0)
        textTooltipCanvasGroup.alpha = 0;
      StopAllCoroutines();
      visibleTooltipTransform = statsTooltipTransform;
      ShowTooltip(statsTooltipCanvasGroup);
    }
    #endregion
    #region TextTooltip
    public void ShowTextTooltip(string text)
    {
      if (statsTooltipCanvasGroup.alpha != 0)
        statsTooltipCanvasGroup.alpha = 0;
      textTooltipMessageLabel.color = defaultTextColor;
      textTooltipMessageLabel.text = text;
      StopAllCoroutines();
      visibleTooltipTransform = textTooltipTransform;
      ShowTooltip(textTooltipCanvasGroup);
    }
    public void ShowTextTooltip(string text, Color textColor)
    {
      ShowTextTooltip(text);
      // The base call resets the color to the default, so the requested color is applied after it.
      textTooltipMessageLabel.color = textColor;
    }
    #endregion
    public void HideTooltips()
    {
      StopAllCoroutines();
      StartCoroutine(HideTooltipSmootly(statsTooltipCanvasGroup));
      StartCoroutine(HideTooltipSmootly(textTooltipCanvasGroup));
    }

    void SetTooltipPosition(RectTransform tooltipTransform)
    {
      float scale = CanvasGoTransform.localScale.x;
      // Flips the tooltip to the left of the cursor when it would pass the right screen edge, and
      // places it below the cursor unless that would go under the bottom edge. With width 200,
      // scale 1 and screen width 1000, mouse x 900 gives 700. With height 150, mouse y 400 gives
      // 400-150-20 = 230, while mouse y 100 stays at 100.
      float xPos = Input.mousePosition.x + tooltipTransform.rect.width * scale > Screen.width ? Input.mousePosition.x - tooltipTransform.rect.width * scale : Input.mousePosition.x;
      float yPos = Input.mousePosition.y - tooltipTransform.rect.height * scale - offsetY > 0 ? Input.mousePosition.y - tooltipTransform.rect.height * scale - offsetY : Input.mousePosition.y;
      tooltipTransform.position = new Vector3(xPos, yPos, 0);
    }

    IEnumerator HideTooltipSmootly(CanvasGroup group)
    {
      while (group.alpha > 0)
      {
        // With FadeTime 0.5, alpha drops by twice the frame time each frame and reaches 0 in about
        // half a second; the object is then deactivated.
        group.alpha -= Time.deltaTime / FadeTime;
        yield return null;
      }
      countdownToHideCoroutine = null;
      group.gameObject.SetActive(false);
    }

    void ShowTooltip(CanvasGroup group)
    {
      StartCoroutine(ShowTooltipSmootly(group));
      countdownToHideCoroutine = StartCoroutine(CountdownForTooltipHide());
    }

    IEnumerator ShowTooltipSmootly(CanvasGroup group)
    {
      group.alpha = 0;
      group.gameObject.SetActive(true);
      while (group.alpha < 1)
      {
        group.alpha += Time.deltaTime / FadeTime;
        yield return null;
      }
    }
    IEnumerator CountdownForTooltipHide()
    {
      float time = 0f;
      // Time accumulates inside the loop condition itself, and the tooltip follows the mouse every
      // frame until showTime has elapsed.
      while ((time += Time.deltaTime) < showTime)
      {
        SetTooltipPosition(visibleTooltipTransform);
        yield return null;
      }
      HideTooltips();
    }

  }
}
