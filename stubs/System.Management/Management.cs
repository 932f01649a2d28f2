// Stand-in for WMI (System.Management), which is a Windows service and can't be had here.
// It answers "SELECT <property> FROM <class>" and "SELECT * FROM <class>" from the XML file that
// the environment variable WMI_DATA_FILE names: each element of its root is one instance of the
// WMI class the element names, and its attributes are the instance's properties. No variable or
// no file: no instances.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string className;

        public ManagementObjectSearcher(string query)
        {
            // Only the FROM class is used: the property list and any WHERE clause are ignored, so
            // every instance comes back unfiltered, unlike WMI.
            className = Regex.Match(query, @"\bFROM\s+(\w+)", RegexOptions.IgnoreCase).Groups[1].Value;
        }

        public ManagementObjectSearcher(string scope, string query) : this(query)
        {
        }

        public ManagementObjectCollection Get()
        {
            return new ManagementObjectCollection(className);
        }

        public void Dispose()
        {
        }
    }

    public class ManagementClass
    {
        private readonly string className;

        public ManagementClass(string className)
        {
            this.className = className;
        }

        public ManagementObjectCollection GetInstances()
        {
            return new ManagementObjectCollection(className);
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> instances = new List<ManagementObject>();

        internal ManagementObjectCollection(string className)
        {
            string file = Environment.GetEnvironmentVariable("WMI_DATA_FILE");
            if (string.IsNullOrEmpty(file) || !File.Exists(file)) return;
            XmlDocument doc = new XmlDocument();
            doc.Load(file);
            foreach (XmlNode node in doc.DocumentElement.ChildNodes)
            {
                if (node.NodeType == XmlNodeType.Element && string.Equals(node.Name, className, StringComparison.OrdinalIgnoreCase))
                    instances.Add(new ManagementObject(node.Attributes));
            }
        }

        public IEnumerator GetEnumerator()
        {
            return instances.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObject : IDisposable
    {
        public PropertyDataCollection Properties { get; } = new PropertyDataCollection();

        internal ManagementObject(XmlAttributeCollection attributes)
        {
            foreach (XmlAttribute attribute in attributes)
                Properties.values[attribute.Name] = attribute.Value;
        }

        public object this[string propertyName]
        {
            get { return Properties[propertyName].Value; }
        }

        public void Dispose()
        {
        }
    }

    public class PropertyDataCollection
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public PropertyData this[string propertyName]
        {
            get
            {
                object value;
                // An unknown name gives a PropertyData whose Value is null, where WMI throws a
                // ManagementException.
                values.TryGetValue(propertyName, out value);
                return new PropertyData(value);
            }
        }
    }

    public class PropertyData
    {
        public object Value { get; }

        internal PropertyData(object value)
        {
            Value = value;
        }
    }
}
