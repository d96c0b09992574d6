/*
 * Shows a win or lose label. Awake hides both variants and caches the lengths of the show and
 * move-up clips, and the length properties return those cached values. Each public method shows
 * one variant, plays its sound and starts a clip at once.
 */
using UnityEngine;
using GameClient.Audio;

namespace GameClient.UI.HUD
{
[RequireComponent(typeof(Animation))]
public sealed class MatchResultLabelObject : MonoBehaviour
{
    private IObjectConcealer winObjConcealer;
    private IObjectConcealer loseObjConcealer;
    private Animation anim;
    private const string MOVE_UP_ANIM_NAME = "MoveUp";

    private float showAnimLength;
    private float moveUpAnimLength;

    public float ShowAnimLength
    {
        get
        {
            return showAnimLength;
        }
    }

    public float MoveUpAnimLength
    {
        get
        {
            return moveUpAnimLength;
        }
    }

    private void Awake()
    {
        anim = GetComponent<Animation>();
        winObjConcealer = new SimpleObjectConcealer(transform.Find("Win").gameObject);
        loseObjConcealer = new SimpleObjectConcealer(transform.Find("Lose").gameObject);

        winObjConcealer.Hide();
        loseObjConcealer.Hide();

        // Both clips must exist on the Animation at Awake, since their lengths are read here.
        showAnimLength = anim[CommonAnimations.ShowCanvasGroupScale.ToString()].length;
        moveUpAnimLength = anim[MOVE_UP_ANIM_NAME].length;
    }

    public void ShowWinImage()
    {
        EnableWinImage();
        anim.PlayQueued(CommonAnimations.ShowCanvasGroupScale.ToString(), QueueMode.PlayNow);
    }

    public void ShowLoseImage()
    {
        EnableLoseImage();
        anim.PlayQueued(CommonAnimations.ShowCanvasGroupScale.ToString(), QueueMode.PlayNow);
    }

    /// <summary>
    /// Selects the requested variant again before playing MoveUp, which also replays that variant's
    /// sound.
    /// </summary>
    public void MoveUp(bool isWin)
    {
        if (isWin)
            EnableWinImage();
        else
            EnableLoseImage();

        anim.PlayQueued(MOVE_UP_ANIM_NAME, QueueMode.PlayNow);
    }

    /// <summary>
    /// Each call plays the win sound and leaves only the Win object shown.
    /// </summary>
    private void EnableWinImage()
    {
        AudioManager.PlayUISound(MainMenu.MainMenuSoundNames.GetSoundName(MainMenu.MainMenuSoundNames.SoundType.win));
        winObjConcealer.Show();
        loseObjConcealer.Hide();
    }

    private void EnableLoseImage()
    {
        AudioManager.PlayUISound(MainMenu.MainMenuSoundNames.GetSoundName(MainMenu.MainMenuSoundNames.SoundType.lose));
        winObjConcealer.Hide();
        loseObjConcealer.Show();
    }
}
}
