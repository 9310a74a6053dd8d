// Stand-in for WMI (System.Management), which Mono does not implement: it serves the instances of
// a WMI class from an XML data file named by the environment variable WMI_STANDIN_DATA. Each
// element under the root is one instance, named after its class; each child is one property. A
// property with child elements is an array (string[]) of their texts, as WMI holds BIOSVersion.
namespace System.Management
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Xml.Linq;

    public class ManagementObjectSearcher : IDisposable
    {
        private const string DataFileVariable = "WMI_STANDIN_DATA";
        private readonly string _className;

        public ManagementObjectSearcher(string queryString)
            : this(null, queryString)
        {
        }

        public ManagementObjectSearcher(string scope, string queryString)
        {
            _className = Regex.Match(queryString, @"^\s*SELECT\s+\*\s+FROM\s+(\w+)\s*$", RegexOptions.IgnoreCase).Groups[1].Value;
        }

        public ManagementObjectCollection Get()
        {
            string dataFile = Environment.GetEnvironmentVariable(DataFileVariable);
            ManagementObjectCollection instances = new ManagementObjectCollection();
            if (!string.IsNullOrEmpty(dataFile) && _className != "")
            {
                instances.AddRange(XDocument.Load(dataFile).Root.Elements(_className).Select(e => new ManagementObject(e)));
            }
            return instances;
        }

        // The data file is read whole in Get, so nothing stays open to release.
        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : List<ManagementObject>, IDisposable
    {
        public void Dispose()
        {
        }
    }

    public class ManagementObject
    {
        private readonly XElement _instance;

        internal ManagementObject(XElement instance)
        {
            _instance = instance;
        }

        public object this[string propertyName]
        {
            get
            {
                XElement property = _instance.Element(propertyName);
                if (property == null)
                {
                    return null;
                }
                if (property.HasElements)
                {
                    return property.Elements().Select(e => e.Value).ToArray();
                }
                return property.Value;
            }
        }
    }
}
