using System.Collections.Generic;
using UnityEngine;

namespace GameClient.UI.MainMenu
{
    // Simple manager of prefabs of a certain type that helps to create, spawn and delete large amounts of used multiple times prefabs of the same type
    public class PrefabButtonsManager<T> where T : IPrefabButton
    {
        // Parent transform of all objects that currently not used
        private Transform poolParentTransform;

        // The method that is used to create new object of type delegate
        private System.Func<T> createNewButton;

        // Prefabs that are not used now
        private Stack<T> unusedStack = new Stack<T>();

        // List of prefabs that currently used in spawn animation (for access faster than stack)
        private List<T> usedList = new List<T>();


        public PrefabButtonsManager(Transform poolParentTransform, System.Func<T> CreateButtonMethod)
        {
            this.poolParentTransform = poolParentTransform;
            this.createNewButton = CreateButtonMethod;
        }

        /// <summary>
        /// New items come from the factory only when the pool is empty; the item is appended to the
        /// used list, whose order sets the show order.
        /// </summary>
        public T Take()
        {
            if (unusedStack.Count == 0)
                usedList.Add(createNewButton());
            else
                usedList.Add(unusedStack.Pop());

            return usedList[usedList.Count - 1];
        }

        /// <summary>
        /// Take already used button by the index of the lis of used buttons
        /// </summary>
        /// <param name="index">Index in the list of buttons</param>
        public T TakeUsed(int index)
        {
            // Guards index access to the used list; the exception text does not match this use.
            if (index < 0 || index > usedList.Count - 1) 
                throw new System.IndexOutOfRangeException("There aren't items of type '" + typeof(T).ToString() + 
                "'added into the arsenal (check the items of this category in the database)");

            return usedList[index];
        }

        public void AddItemIntoPool(T item)
        {
            unusedStack.Push(item);
        }

        public int UsedPrefabsCount { get { return usedList.Count; } }


        #region HidePrefab

        /// <summary>
        /// Reparents the item under the pool and calls OnPrefabHide so it can reset before reuse.
        /// </summary>
        public void Hide(int index)
        {
            unusedStack.Push(usedList[index]);
            usedList.RemoveAt(index);

            unusedStack.Peek().Transform.SetParent(poolParentTransform, false);
            unusedStack.Peek().OnPrefabHide();
        }

        public void Hide(T item)
        {
            // Hide(i) shrinks the list while the loop runs, so the element right after a removed
            // one is skipped.
            for(int i = 0; i < UsedPrefabsCount; ++i)
                if (object.ReferenceEquals(item, usedList[i]))
                    Hide(i);
        }

        public void HideAll()
        {
            // Removes from the end, so no remaining items shift position.
            while (usedList.Count != 0)
                Hide(usedList.Count - 1);
        }

        #endregion
    }
}
