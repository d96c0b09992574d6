/*
 * Contract for a backend that receives a queue of game events as one batch.
 */
using System.Collections.Generic;

namespace GameClient.Analytics
{
    public interface IClientAnalyticsImpl
    {
        void SendBatchEvents(Queue<GameEvent> events);
    }
}
