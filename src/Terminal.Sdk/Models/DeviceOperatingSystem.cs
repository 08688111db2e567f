/*
 * Operating system fields, all strings, that GetAttributes copies into "Win32.OperatingSystem."
 * keys; blank values are dropped there.
 */
namespace Terminal.Sdk.Models
{
    public class DeviceOperatingSystem
    {
        public string OperatingSystem { get; set; }
        public string Organization { get; set; }
        public string BuildNumber { get; set; }
        public string RegisteredUser { get; set; }
        public string SerialNumber { get; set; }
        public string Version { get; set; }
    }
}
