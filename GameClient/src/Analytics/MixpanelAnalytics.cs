using System.Collections.Generic;
using Common.Debug;

namespace GameClient.Analytics
{
    /// <summary>
    /// Mixpanel back-end. The Mixpanel SDK is not part of this build, so events are only written to
    /// the client log, tagged with the user id; nothing is sent to Mixpanel.
    /// </summary>
    public class MixpanelAnalytics : IClientAnalyticsImpl
    {
        private readonly ClientLogger logger;
        private string userId;

        public MixpanelAnalytics(ClientLogger logger)
        {
            this.logger = logger;
        }

        public void Init(string userId)
        {
            this.userId = userId;
            logger.Log(LogTag.Analytics, "Mixpanel: init for user " + userId);
        }

        public void SendBatchEvents(Queue<GameEvent> events)
        {
            while (events.Count > 0)
            {
                logger.Log(LogTag.Analytics, "Mixpanel [" + userId + "] " + events.Dequeue());
            }
        }
    }
}
