// Stand-in for WMI (System.Management), which Mono does not implement. It holds only what
// SystemInfo.cs calls and answers "SELECT * FROM <Class>" from the hardware-description file
// named by the environment variable WMI_DATA: one instance a line, the class name, then
// Property=Value pairs separated by blanks; lines starting with # are comments.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Management
{
    public class ManagementObjectSearcher
    {
        string className;

        public ManagementObjectSearcher(string query)
        {
            className = query.Split(' ').Last();
        }

        public ManagementObjectCollection Get()
        {
            List<ManagementObject> objects = new List<ManagementObject>();
            foreach (string line in File.ReadAllLines(Environment.GetEnvironmentVariable("WMI_DATA")))
            {
                string[] words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length > 0 && string.Equals(words[0], className, StringComparison.OrdinalIgnoreCase))
                {
                    objects.Add(new ManagementObject(words.Skip(1).Select(w => w.Split(new[] { '=' }, 2))
                        .ToDictionary(p => p[0], p => p.Length > 1 ? p[1] : "", StringComparer.OrdinalIgnoreCase)));
                }
            }
            return new ManagementObjectCollection(objects);
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return objects.GetEnumerator();
        }
    }

    public class ManagementObject
    {
        Dictionary<string, string> properties;

        internal ManagementObject(Dictionary<string, string> properties)
        {
            this.properties = properties;
        }

        /// <summary>
        /// A property that the instance's line lacks reads as null.
        /// </summary>
        public object this[string propertyName]
        {
            get
            {
                string value;
                return properties.TryGetValue(propertyName, out value) ? value : null;
            }
        }
    }
}
