/*
 * Drives a radial progress bar through the hooks of AnimatedProgressbar. The main value is the
 * fill amount of a child image "Fill", and the difference marker is a second child image "Diff"
 * whose fill amount and colour the base class sets. Binding the fill also resets it to full.
 */
using UnityEngine;
using UnityEngine.UI;
using GameClient.UI.MainMenu;

namespace GameClient.UI
{
    public class AnimatedProgressbarRadial: AnimatedProgressbar
    {
        private Image _fillImage;
        private Image _diffImage;

        protected override void BindScrollbar()
        {
            _fillImage = transform.FindChildComponent<Image>("Fill");
            SetScrollbarSize(1.0f);
        }

        protected override void BindDiffImage()
        {
            _diffImage = transform.FindChildComponent<Image>("Diff");
        }

        protected override void SetScrollbarSize(float size)
        {
            _fillImage.fillAmount = size;
        }

        protected override void DisableDiffImage()
        {
            _diffImage.fillAmount = 0.0f;
        }

        protected override void SetDiffImageColor(Color32 color)
        {
            _diffImage.color = color;
        }

        protected override Color GetDiffImageColor()
        {
            return _diffImage.color;
        }

        protected override void SetDiffImageValues(float resultValue, Vector2 range)
        {
            // Maps the value into the 0..1 fill range. For example, 75 with range (50, 100) gives
            // (75 - 50) / 50 = 0.5.
            var diffValue = (resultValue - range.x) / (range.y - range.x);
            _diffImage.fillAmount = diffValue;
        }
    }
}
