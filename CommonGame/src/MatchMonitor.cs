/*
 * Monitors named table sets under one schema. Each added set's type is registered in the schema
 * and the set is kept by name. The monitor's time is set from outside through UpdateTime.
 */
using ES;
using ES.Constraints;
using Common.Debug;

namespace Common.Game
{
	public class MatchMonitor : Monitor
	{
		public MatchMonitor()
		{
			Schema = new Schema();
			Init(new Logger(5000));
		}
		
		public void AddTableset(string name, ITableSet tableset)
		{
			Schema.AddTableSetType(name, tableset.GetType());
			tablesets[name] = tableset;
		}

		public void UpdateTime(int t)
		{
			time = t;
		}
	}
}
