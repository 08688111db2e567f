/*
 * String-only BIOS fields that GetAttributes copies into "Win32.BIOS." attribute keys.
 */
namespace Terminal.Sdk.Models
{
    public class DeviceBIOS
    {
        public string SMBIOSBIOSVersion { get; set; }
        public string Manufacturer { get; set; }
        public string Name { get; set; }
        public string SerialNumber { get; set; }
        public string Version { get; set; }
    }
}
