using System.Collections.Generic;
using System.Text;

namespace GameClient.Analytics
{
    /// <summary>
    /// Named analytics event with parameters; AddParam returns the event so calls can be chained.
    /// A repeated parameter name replaces the earlier value.
    /// </summary>
    public class GameEvent
    {
        public readonly string Name;
        public readonly Dictionary<string, object> Params = new Dictionary<string, object>();

        public GameEvent(string name)
        {
            Name = name;
        }

        public GameEvent AddParam(string name, string value) { return Add(name, value); }

        public GameEvent AddParam(string name, int value) { return Add(name, value); }

        public GameEvent AddParam(string name, ulong value) { return Add(name, value); }

        public GameEvent AddParam(string name, float value) { return Add(name, value); }

        /// <summary>
        /// Enum values are kept by name, e.g. a MatchMode.
        /// </summary>
        public GameEvent AddParam(string name, System.Enum value) { return Add(name, value.ToString()); }

        GameEvent Add(string name, object value)
        {
            Params[name] = value;
            return this;
        }

        public override string ToString()
        {
            var sb = new StringBuilder(Name);
            foreach (var param in Params)
            {
                sb.Append(' ').Append(param.Key).Append('=').Append(param.Value);
            }
            return sb.ToString();
        }
    }
}
