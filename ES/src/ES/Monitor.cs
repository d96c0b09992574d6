using System;
using System.Collections.Generic;

namespace ES
{
    /// <summary>
    /// The debug and monitoring hub of a table system: its logger, schema, the table sets it
    /// watches, the time stamp of log records, and the web editor once a debug server is up.
    /// </summary>
    public class Monitor
    {
        public int time;

        public Dictionary<string, ITableSet> tablesets = new Dictionary<string, ITableSet>();

        public Common.Debug.ILogger Log { get; private set; }

        public Constraints.Schema Schema { get; set; }

        public Common.Debug.Editor Editor { get; private set; }

        AutoServer.Server www;
        List<Action<AutoServer.Server, Common.Debug.Editor>> wwwRegistrations = new List<Action<AutoServer.Server, Common.Debug.Editor>>();

        public void Init(Common.Debug.ILogger log)
        {
            Log = log;
            var logger = log as Common.Debug.Logger;
            if (logger != null)
                logger.monitor = this;
        }

        public void InitWWW(AutoServer.Server www)
        {
            this.www = www;
            Editor = new Common.Debug.Editor(www, this);
            var logger = Log as Common.Debug.Logger;
            if (logger != null)
                logger.InitWWW(www);
            new Constraints.SchemaChecker(this).InitWWW(www);
            foreach (var register in wwwRegistrations)
                register(www, Editor);
            wwwRegistrations.Clear();
        }

        // runs register on the debug server now, or when InitWWW starts it
        public void RegisterWWW(Action<AutoServer.Server, Common.Debug.Editor> register)
        {
            if (Editor != null)
                register(www, Editor);
            else
                wwwRegistrations.Add(register);
        }
    }
}
