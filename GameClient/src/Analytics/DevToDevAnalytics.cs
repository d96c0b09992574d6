using System.Collections.Generic;
using Common.Debug;

namespace GameClient.Analytics
{
    /// <summary>
    /// devtodev back-end. The devtodev SDK is not part of this build, so events are only written to
    /// the client log, tagged with the user id; nothing is sent to devtodev.
    /// </summary>
    public class DevToDevAnalytics : IClientAnalyticsImpl
    {
        private readonly ClientLogger logger;
        private string userId;

        public DevToDevAnalytics(ClientLogger logger)
        {
            this.logger = logger;
        }

        public void Init(string userId)
        {
            this.userId = userId;
            logger.Log(LogTag.Analytics, "devtodev: init for user " + userId);
        }

        public void SendBatchEvents(Queue<GameEvent> events)
        {
            while (events.Count > 0)
            {
                logger.Log(LogTag.Analytics, "devtodev [" + userId + "] " + events.Dequeue());
            }
        }
    }
}
