// Stand-in for Windows WMI off Windows: one instance of a WMI class, read from the file named by WMI_REPOSITORY.
using System.Collections.Generic;

namespace System.Management
{
    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> _properties;

        public ManagementBaseObject(Dictionary<string, object> properties)
        {
            _properties = properties;
        }

        /// <summary>
        /// An unknown property gives null here, unlike System.Management, which throws.
        /// </summary>
        public object this[string propertyName] => _properties.GetValueOrDefault(propertyName);
    }
}
