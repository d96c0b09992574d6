/*
 * Base for a UI element shown and hidden by switching its GameObject's active flag. It also
 * reports visibility and sibling index, and can move itself under a new parent at a given index.
 */
using UnityEngine;

namespace GameClient.UI
{
    public abstract class HiddenObject:IObjectConcealer
    {
        protected Transform transform;
        protected IObjectConcealer concealer;

        public HiddenObject(Transform transform)
        {
            this.transform = transform;
            // A default concealer for the same object, which SetConcealer can replace.
            concealer = new SimpleObjectConcealer(transform.gameObject);
        }

        public int SiblingIndex
        {
            get { return transform.GetSiblingIndex(); }
        }

        public bool IsVisible
        {
            // activeSelf ignores parents, so this can be true while an inactive parent still hides
            // the object.
            get { return transform.gameObject.activeSelf; }
        }

        public void SetConcealer(IObjectConcealer concealer)
        {
            this.concealer = concealer;
        }

        public virtual void Show()
        {
            transform.gameObject.SetActive(true);
        }

        public virtual void Hide()
        {
            transform.gameObject.SetActive(false);
        }

        public virtual void SetParent(Transform parent, int siblingIndex)
        {
            transform.SetParent(parent, false);
            transform.SetSiblingIndex(siblingIndex);
        }
    }
}
