/*
 * System enclosure fields, all strings, that GetAttributes copies into "Win32.SystemEnclosure."
 * keys; blank values are dropped there.
 */
namespace Terminal.Sdk.Models
{
    public class DeviceSystemEnclosure
    {
        public string Manufacturer { get; set; }
        public string Model { get; set; }
        public string LockPresent { get; set; }
        public string SerialNumber { get; set; }
        public string SMBIOSAssetTag { get; set; }
        public string SecurityStatus { get; set; }
    }
}
