/*
 * Thin wrapper over a Transform for reparenting, ordering and destroying its GameObject.
 */
using UnityEngine;

namespace GameClient.UI
{
    public class HierarchicalObject: IHierarchicalObject
    {
        protected Transform parent;
        protected Transform transform;

        /// <summary>
        /// Leaves transform null; SetParent then only records the parent, while the other methods
        /// need a transform.
        /// </summary>
        public HierarchicalObject() { }
        public HierarchicalObject(Transform transform)
        {
            this.transform = transform;
        }

        public virtual int GetSiblingIndex()
        {
            return transform.GetSiblingIndex();
        }

        public virtual void SetParent(Transform parent)
        {
            this.parent = parent;
            if (transform == null)
            {
                return;
            }
            transform.SetParent(parent, false);
        }

        public virtual void SetSiblingIndex(int index)
        {
            transform.SetSiblingIndex(index);
        }

        /// <summary>
        /// time is the delay in seconds before Unity destroys the object.
        /// </summary>
        public virtual void Destroy(float time = 0)
        {
            Object.Destroy(transform.gameObject, time);
        }
    }
}
