using System.Collections.Generic;

namespace GameClient.Analytics
{
    /// <summary>
    /// Collects analytics events from any thread and hands them, once per frame, as one batch to
    /// every registered back-end. Events sent before Start are kept and go out with the first
    /// batch after it.
    /// </summary>
    public class ClientAnalytics
    {
        public static ClientAnalytics instance { get; set; }

        /// <summary>
        /// A field, so callers can count matches in place (Data.matchesCountInCurrentSeesion++).
        /// </summary>
        public AnalitycsData Data;

        private readonly ClientLogger logger;
        private readonly List<IClientAnalyticsImpl> analytics = new List<IClientAnalyticsImpl>();
        private readonly Queue<GameEvent> pendingEvents = new Queue<GameEvent>();
        private bool started;

        public ClientAnalytics(ClientLogger logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Starts a new session: takes its data and drops the back-ends, which are added again
        /// before the next Start. Pending events are kept.
        /// </summary>
        public void Reset(AnalitycsData data)
        {
            lock (pendingEvents)
            {
                Data = data;
                analytics.Clear();
                started = false;
            }
        }

        public void AddClientAnalytics(IClientAnalyticsImpl clientAnalytics)
        {
            lock (pendingEvents)
            {
                analytics.Add(clientAnalytics);
            }
        }

        public void Start()
        {
            lock (pendingEvents)
            {
                started = true;
            }
            logger.Log(Common.Debug.LogTag.Analytics, $"Analytics started: {analytics.Count} back-ends, session {Data.sessionNum}");
        }

        /// <summary>
        /// Called from the main thread and from the match worker thread.
        /// </summary>
        public void SendEvent(GameEvent gameEvent)
        {
            lock (pendingEvents)
            {
                pendingEvents.Enqueue(gameEvent);
            }
        }

        /// <summary>
        /// Each back-end gets its own copy of the batch, so one emptying its queue does not take
        /// the events from the others.
        /// </summary>
        public void Update()
        {
            GameEvent[] batch;
            IClientAnalyticsImpl[] targets;
            lock (pendingEvents)
            {
                if (!started || pendingEvents.Count == 0)
                    return;
                batch = pendingEvents.ToArray();
                pendingEvents.Clear();
                targets = analytics.ToArray();
            }

            foreach (var target in targets)
            {
                target.SendBatchEvents(new Queue<GameEvent>(batch));
            }
        }
    }
}
