// Stand-in for Windows' WMI (System.Management), for running the checker under Mono:
// a query answers the instances of the class named after FROM, read from <Class>.json
// (an array of objects, property -> value) in the folder named by STUB_MACHINE_DIR.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        readonly string query;

        public ManagementObjectSearcher(string queryString) { query = queryString; }

        /// <summary>
        /// Scope is ignored here, so every query reads the same folder; WMI would query that
        /// namespace.
        /// </summary>
        public ManagementObjectSearcher(string scope, string queryString) : this(queryString) { }

        public ManagementObjectCollection Get()
        {
            string path = Path.Combine(Environment.GetEnvironmentVariable("STUB_MACHINE_DIR") ?? "", Regex.Match(query, @"\bFROM\s+(\w+)", RegexOptions.IgnoreCase).Groups[1].Value + ".json");
            var items = File.Exists(path) ? new JavaScriptSerializer().Deserialize<List<Dictionary<string, object>>>(File.ReadAllText(path)) : new List<Dictionary<string, object>>();
            return new ManagementObjectCollection(items.Select(delegate(Dictionary<string, object> x) { return new ManagementObject(x); }).ToList());
        }

        public void Dispose() { }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        readonly List<ManagementObject> items;

        internal ManagementObjectCollection(List<ManagementObject> items) { this.items = items; }

        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }

        public void Dispose() { }
    }

    public class ManagementObject
    {
        readonly Dictionary<string, object> properties;

        internal ManagementObject(Dictionary<string, object> properties) { this.properties = new Dictionary<string, object>(properties, StringComparer.OrdinalIgnoreCase); }

        /// <summary>
        /// A property the object lacks gives null in this stub, where WMI throws a
        /// ManagementException.
        /// </summary>
        public object this[string propertyName] { get { object value; properties.TryGetValue(propertyName, out value); return value; } }
    }
}
