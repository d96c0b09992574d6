/*
 * Turns lists of objects into newline-separated JSON records for analytics by reading each type's
 * public instance fields through reflection. Report gives a record a creation timestamp.
 * Analytics<T> has only a protected constructor, so subclasses pass in a logger and call PackJSON
 * with a hook that writes extra properties.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System.Globalization;
using Common.Debug;

namespace Common.Analytics
{
    public class Report
    {
        /// <summary>
        /// Taken from the local clock when the object is built; PackJSON converts it to UTC before
        /// writing.
        /// </summary>
        public DateTime time = DateTime.Now;
    }

    public class Analytics<T> where T : new()
    {
        protected ILogger log;
        public string version = "0";
        protected Analytics(ILogger log)
        {
            this.log = log;
        }

        /// <summary>
        /// Writes one JSON object per element, each closed by a newline and starting with the
        /// version property. packExtra must append at least one property with no leading or
        /// trailing comma, because a comma follows the version and each field adds its own leading
        /// comma.
        /// </summary>
        protected string PackJSON<D>(List<D> data, Action<StringBuilder> packExtra)
        {
            var fields = typeof(D).GetFields(BindingFlags.Instance | BindingFlags.Public).ToArray();
            var sb = new StringBuilder();
            foreach (var d in data)
            {
                sb.Append("{" + "\"version\":\"" + version + "\",");
                packExtra(sb);
                foreach (var f in fields)
                {
                    var val = f.GetValue(d);
                    // Null reference fields are left out of the object entirely; value-type fields
                    // are boxed and always written.
                    if (val != null)
                    {
                        sb.Append(",");
                        sb.Append("\"" + f.Name + "\":");
                        string s;
                        if (f.FieldType == typeof(String))
                        {
                            s = DataPacker.PrepareString((string)val);
                        }
                        else if (f.FieldType == typeof(System.DateTime))
                        {
                            // Sortable "s" format of the UTC time with Z appended, giving the
                            // pattern "yyyy-MM-ddTHH:mm:ssZ".
                            s = "\"" + ((DateTime)val).ToUniversalTime().ToString("s") + "Z\"";
                        }
                        else if (val is bool)
                        {
                            s = (bool)val ? "true" : "false";
                        }
                        else if (val is Enum)
                        {
                            s = "\"" + val.ToString() + "\"";
                        }
                        else
                        {
                            // Numbers are written with the invariant culture so the decimal separator is a dot.
                            s = Convert.ToString(val, CultureInfo.InvariantCulture);
                        }
                        sb.Append(s);
                    }
                }
                sb.Append("}\n");
            }
            return sb.ToString();
        }
    }
}
