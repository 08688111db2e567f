/*
 * Processor fields, all strings, that GetAttributes copies into "Win32.Processor." keys, dropping
 * blank values.
 */
namespace Terminal.Sdk.Models
{
    public class DeviceProcessor
    {
        public string Caption { get; set; }
        public string DeviceID { get; set; }
        public string Manufacturer { get; set; }
        public string MaxClockSpeed { get; set; }
        public string Name { get; set; }
        public string SocketDesignation { get; set; }
    }
}
