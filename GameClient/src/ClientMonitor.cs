using ES.Constraints;


using Common;
using Common.Debug;

namespace GameClient
{
    /// <summary>
    /// Monitor for the client's table system, logging through the shared ClientLogger.
    /// </summary>
    public class ClientMonitor : ES.Monitor
    {
        public static ClientLogger logger;
        public static ClientMonitor instance;

        public ClientMonitor()
        {
            instance = this;
            logger = ClientLogger.Instance;
            this.Schema = new Schema();
            base.Init(logger);
        }

        public void AddTableset(string name, ES.ITableSet tableset)
        {
        }

        /// <summary>
        /// Real time since startup in milliseconds. An int holds this for about 24 days before
        /// it overflows.
        /// </summary>
        public void UpdateTime()
        {
            base.time = (int)(UnityEngine.Time.realtimeSinceStartup * 1e3);
        }
    }
}
