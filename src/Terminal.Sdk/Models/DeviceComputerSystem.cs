/*
 * Computer system fields, all strings, that GetAttributes copies into "Win32.ComputerSystem."
 * keys; empty or whitespace values are dropped there.
 */
namespace Terminal.Sdk.Models
{
    public class DeviceComputerSystem
    {
        public string Domain { get; set; }
        public string Manufacturer { get; set; }
        public string Model { get; set; }
        public string Name { get; set; }
        public string PrimaryOwnerName { get; set; }
        public string TotalPhysicalMemory { get; set; }
    }
}
