/*
 * Stand-in for WMI (System.Management), used off Windows only, where Mono's System.Management
 * can't query (see README). It holds just the members that src/ calls. The Win32_ComputerSystem
 * class answers Manufacturer and Model from the machine's DMI data, the SMBIOS facts that WMI
 * reads on Windows: /sys/class/dmi/id/sys_vendor and product_name, or the same two files in the
 * folder that WMI_STANDIN_DMI_DIR names. A file that is absent gives an empty value.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string queryString;

        public ManagementObjectSearcher(string queryString)
        {
            this.queryString = queryString;
        }

        public ManagementObjectCollection Get()
        {
            var found = new List<ManagementBaseObject>();
            if (queryString.IndexOf("Win32_ComputerSystem", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                string dir = Environment.GetEnvironmentVariable("WMI_STANDIN_DMI_DIR");
                if (string.IsNullOrEmpty(dir)) dir = "/sys/class/dmi/id";
                var properties = new Dictionary<string, object>();
                properties["Manufacturer"] = ReadDmi(dir, "sys_vendor");
                properties["Model"] = ReadDmi(dir, "product_name");
                found.Add(new ManagementBaseObject(properties));
            }
            return new ManagementObjectCollection(found);
        }

        private static string ReadDmi(string dir, string name)
        {
            string path = Path.Combine(dir, name);
            return File.Exists(path) ? File.ReadAllText(path).Trim() : "";
        }

        public void Dispose() { }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementBaseObject> items;

        internal ManagementObjectCollection(List<ManagementBaseObject> items)
        {
            this.items = items;
        }

        public IEnumerator GetEnumerator()
        {
            return items.GetEnumerator();
        }

        public void Dispose() { }
    }

    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> properties;

        internal ManagementBaseObject(Dictionary<string, object> properties)
        {
            this.properties = properties;
        }

        public object this[string propertyName]
        {
            get { return properties[propertyName]; }
        }
    }
}
