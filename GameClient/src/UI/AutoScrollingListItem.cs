/*
 * Abstract wrapper for one row of the scrolling rating list, built on a RectTransform. Subclasses
 * supply the child labels, the background concealer and the digit animators, while the base class
 * exposes colours, labels, scale, parenting and count-up animations. The last set rating and place
 * are remembered so LerpRating and LerpPosition can count from them.
 */
using GameClient.UI.MainMenu;
using UnityEngine;
using UnityEngine.UI;

namespace GameClient.UI
{
    public abstract class AutoScrollingListItem: IPrototype<AutoScrollingListItem>
    {
        protected RectTransform rectTransform;
        protected Text nameLabel, ratingLabel, worldPositionLabel;
        private int curRating;
        private long curPosition;
        protected AnimatedDigitsText ratingTextAnim, positionTextAnim;
        protected IObjectConcealer backgroundConcealer;


        public abstract AutoScrollingListItem Clone();
        protected abstract Text FindNameLabel();
        protected abstract Text FindRatingLabel();
        protected abstract Text FindWorldPositionLabel();
        protected abstract IObjectConcealer FindBackgroundConcealer();
        protected abstract AnimatedDigitsText FindRatingTextAnim();
        protected abstract AnimatedDigitsText FindPositionTextAnim();

        /// <summary>
        /// The Find methods are virtual calls made from this constructor, so subclass overrides run
        /// before the subclass constructor body. They can rely on rectTransform, which is set
        /// first, but not on anything that body assigns.
        /// </summary>
        public AutoScrollingListItem(RectTransform rectTransform)
        {
            this.rectTransform = rectTransform;
            nameLabel = FindNameLabel();
            ratingLabel = FindRatingLabel();
            worldPositionLabel = FindWorldPositionLabel();
            backgroundConcealer = FindBackgroundConcealer();
            ratingTextAnim = FindRatingTextAnim();
            positionTextAnim = FindPositionTextAnim();
        }

        public virtual bool ShowRating
        {
            set { ratingLabel.enabled = value; }
        }

        public int GetSiblingIndex()
        {
            return rectTransform.GetSiblingIndex();
        }

        public virtual bool ShowPosition
        {
            set { worldPositionLabel.enabled = value; }
        }

        public virtual Vector3 LocalPosition
        {
            get { return rectTransform.localPosition; }
            set
            {
                // The anchors are centred so the value is measured from the parent's centre; the
                // anchoredPosition write is replaced by the localPosition that follows.
                rectTransform.anchorMax = rectTransform.anchorMin = new Vector2(0.5f, 0.5f);
                rectTransform.anchoredPosition = new Vector2(0.5f, 0.5f);
                rectTransform.localPosition = value;
            }
        }

        public virtual Color32 NameLabelColor
        {
            get { return nameLabel.color; }
            set { nameLabel.color = value; }
        }

        public virtual Color32 RatingLabelColor
        {
            get { return ratingLabel.color; }
            set { ratingLabel.color = value; }
        }

        public virtual Color32 WorldPositionLabelColor
        {
            get { return worldPositionLabel.color; }
            set { worldPositionLabel.color = value; }
        }

        public virtual Vector3 WorldPosition
        {
            get { return rectTransform.transform.position; }
        }

        /// <summary>
        /// Scale is kept uniform, and the getter reads only the X component.
        /// </summary>
        public virtual float LocalScale
        {
            get { return rectTransform.localScale.x; }
            set { rectTransform.localScale = new Vector3(value, value, value); }

        }

        public virtual Vector2 GetRectSize()
        {
            return rectTransform.sizeDelta;
        }

        /// <summary>
        /// A null parent leaves the row where it is. worldPositionStays is false, so local layout
        /// values are kept, and setFirstInTheList moves the row to the top of its parent.
        /// </summary>
        public virtual void SetParent(Transform parent, bool setFirstInTheList = false)
        {
            if (parent == null)
            {
                return;
            }
            rectTransform.SetParent(parent, false);
            if (setFirstInTheList)
            {
                rectTransform.SetSiblingIndex(0);
            }
        }

        public bool BackgroundEnabled
        {
            get { return backgroundConcealer.IsVisible; }
            set
            {
                if (value)
                {
                    backgroundConcealer.Show();
                }
                else
                {
                    backgroundConcealer.Hide();
                }
            }
        }

        public virtual void SetNameLabel(string str)
        {
            nameLabel.text = str;
        }

        /// <summary>
        /// The stored value is the starting point for LerpRating.
        /// </summary>
        public void SetRatingLabel(int rating)
        {
            ratingLabel.text = rating.ToString();
            curRating = rating;
        }

        /// <summary>
        /// The stored value is the starting point for LerpPosition.
        /// </summary>
        public void SetPositionLabel(long pos)
        {
            worldPositionLabel.text = pos.ToString();
            curPosition = pos;
        }

        public virtual string GetLabelString()
        {
            return nameLabel.text;
        }

        /// <summary>
        /// The row object itself stays active; only the label components and the background
        /// concealer change.
        /// </summary>
        public virtual void Disable()
        {
            backgroundConcealer.Hide();
            nameLabel.enabled = ratingLabel.enabled = worldPositionLabel.enabled = false;
        }

        public virtual void Enable()
        {
            backgroundConcealer.Show();
            nameLabel.enabled = ratingLabel.enabled = worldPositionLabel.enabled = true;
        }

        public virtual void LerpRating(int finalVal)
        {
            ratingTextAnim.PlayLerpTextAnimation(curRating, finalVal);
        }

        public virtual void LerpPosition(long finalPos)
        {
            // Both values are cast to int, so places beyond int range wrap before animating.
            positionTextAnim.PlayLerpTextAnimation((int)curPosition, (int)finalPos);
        }
    }
}
