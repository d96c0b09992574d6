/*
 * Contract for objects placed in a Transform hierarchy, covering sibling order, reparenting and
 * timed destruction.
 */
using UnityEngine;

namespace GameClient.UI
{
    public interface IHierarchicalObject
    {
        int GetSiblingIndex();
        void SetSiblingIndex(int index);
        void SetParent(Transform parent);
        void Destroy(float time = 0.0f); 
    }
}
