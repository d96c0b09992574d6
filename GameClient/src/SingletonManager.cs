/*
 * Drives registered objects through queued setup stages and then per-frame updates. Each Update
 * first lets SceneLoader finish a pending load, then runs at most one initializator. A
 * post-initializator runs only when that queue is empty, and all updaters run only when both
 * queues are empty. LateUpdate takes one late-initializator per frame on its own. OnDestroy calls
 * every destructor. Objects register through static Add methods on Instance, so Awake must have
 * run before any registration.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GameClient
{
    using GameClient.Loaders;

    public class SingletonManager : MonoBehaviour
    {
        #region Members

        private Queue<IInitializator> initializators;
        private Queue<IPostInitializator> postInitializators;
        private List<IUpdater> updaters;
        private List<IDestructor> destructors;
        private Queue<ILateInitializator> lateInitializators;
        #endregion

        #region Public methods

        public static SingletonManager Instance { get; private set; }

        #endregion

        #region Unity methods

        void Awake()
        {
            // A second manager destroys its own object and leaves the first as Instance.
            if (Instance)
            {
                Destroy(gameObject);
                return;
            }

            Instance = this;

            initializators = new Queue<IInitializator>();
            postInitializators = new Queue<IPostInitializator>();
            updaters = new List<IUpdater>();
            destructors = new List<IDestructor>();
            lateInitializators = new Queue<ILateInitializator>();
        }

        void Update()
        {
            if(SceneLoader.Load)
                SceneLoader.OnSceneLoaded();
            
            // With 3 initializators and 2 post-initializators queued, frames 1 to 3 initialize,
            // frames 4 and 5 post-initialize, and updaters first run on frame 6; anything enqueued
            // later pauses the updaters again.
            if (initializators.Count > 0)
            {
                var init = initializators.Dequeue();
                init.Initialize();
            }
            else if (postInitializators.Count > 0)
            {
                var init = postInitializators.Dequeue();
                init.PostInitialize();
            }
            else
            {
                // The index loop reads Count on each pass, so an updater added during the loop
                // also runs in this frame.
                for (var index = 0; index < updaters.Count; ++index)
                    updaters[index].Update();
            }
        }

        void LateUpdate()
        {
            // This does not wait for the other queues, so late-initializations run one per frame
            // alongside them.
            if (lateInitializators.Count > 0)
            {
                var init = lateInitializators.Dequeue();
                init.LateInitialize();
            }
        }

        void OnDestroy()
        {
            // Destructors run in registration order.
            for (var index = 0; index < destructors.Count; ++index)
                destructors[index].Destroy();
        }

        #endregion

        #region Public static methods

        /// <summary>
        /// Throws NullReferenceException if called before any SingletonManager has woken, because
        /// Instance is still null.
        /// </summary>
        public static void AddInitializator(IInitializator initializator)
        {
            Instance.initializators.Enqueue(initializator);
        }

        public static void AddPostInitializator(IPostInitializator initializator)
        {
            Instance.postInitializators.Enqueue(initializator);
        }

        public static void AddUpdater(IUpdater updater)
        {
            Instance.updaters.Add(updater);
        }

        public static void AddLateInitializator(ILateInitializator initializator)
        {
            Instance.lateInitializators.Enqueue(initializator);
        }

        public static void AddDestructor(IDestructor destructor)
        {
            Instance.destructors.Add(destructor);
        }
        #endregion
    }

}
