/*
 * Shows its element only while the local avatar id exists in the avatar table, switching alpha and
 * interactability between hidden and shown; adds a CanvasGroup if the object lacks one.
 */
using Common.Game;
using GameClient;
using UnityEngine;

namespace GameClient.UI.HUD
{
    public class LocalAvatarElement : MonoBehaviour
    {
        private CanvasGroup canvasGroup;
        private bool localHide;

        private void Awake()
        {
            canvasGroup = GetComponent<CanvasGroup>();
            if (canvasGroup == null)
            {
                canvasGroup = gameObject.AddComponent<CanvasGroup>();
            }

            // Starts hidden with localHide true, so the first Update with an avatar sees a
            // change and shows it.
            localHide = true;
            canvasGroup.alpha = 0;
            canvasGroup.interactable = false;
        }

        private void Update()
        {
            var shouldBeHided = !GameMatch.instance.gamestate.tables.avatar.Exists(GameMatch.instance.localAvatarID);

            // The canvas group is written only when visibility changes, so other code that adjusts
            // it between changes is not overridden.
            if (localHide != shouldBeHided)
            {
                canvasGroup.alpha = shouldBeHided ? 0 : 1;
                canvasGroup.interactable = !shouldBeHided;
            }

            localHide = shouldBeHided;
        }
    }
}
