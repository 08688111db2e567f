// Stand-in for Windows WMI off Windows: a query answers the instances of its class from the JSON file named by WMI_REPOSITORY.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string _className;

        public ManagementObjectSearcher(string queryString)
        {
            // Only the query's last word is kept as the class name, so a WHERE clause is ignored,
            // unlike WMI, which filters by it.
            _className = queryString.Split(' ').Last();
        }

        public IEnumerable<ManagementBaseObject> Get()
        {
            var path = Environment.GetEnvironmentVariable("WMI_REPOSITORY");
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return Array.Empty<ManagementBaseObject>();
            }

            using var repository = JsonDocument.Parse(File.ReadAllText(path));
            if (!repository.RootElement.TryGetProperty(_className, out var instances))
            {
                return Array.Empty<ManagementBaseObject>();
            }

            return instances.EnumerateArray()
                    .Select(instance => new ManagementBaseObject(instance.EnumerateObject().ToDictionary(property => property.Name, property => property.Value.ValueKind == JsonValueKind.Null ? null : (object)property.Value.ToString())))
                    .ToList();
        }

        public void Dispose()
        {
        }
    }
}
