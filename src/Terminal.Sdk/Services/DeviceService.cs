/*
 * Reads the machine's identity and hardware descriptions from WMI and from its network interfaces.
 * Each Get method queries one WMI class through GetFirst, keeps only the first instance and copies
 * a fixed set of its properties into a model as strings. The two Try methods return null instead
 * of throwing when nothing usable is found; the Get methods assume their class has at least one
 * instance.
 */
using System;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using Terminal.Sdk.Interfaces;
using Terminal.Sdk.Models;

namespace Terminal.Sdk.Services
{
    public sealed class DeviceService : IDeviceService
    {
        public Guid? TryGetDeviceGuid()
        {
            // A class with no instance, a missing or null UUID property, and text that TryParse
            // rejects all end in null rather than an exception.
            return Guid.TryParse(GetFirst("Win32_ComputerSystemProduct")?["UUID"]?.ToString(), out var deviceGuid) ? deviceGuid : null;
        }

        public string TryGetMacAddress()
        {
            // Takes the first interface, in the order the OS lists them, that is up and not
            // loopback; the address prints as bare hex digits without separators, and null comes
            // back when no interface qualifies.
            return NetworkInterface.GetAllNetworkInterfaces()
                    .FirstOrDefault(item => item.OperationalStatus == OperationalStatus.Up && item.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    ?.GetPhysicalAddress().ToString();
        }

        public DeviceProcessor GetDeviceProcessor()
        {
            // GetFirst gives null when the class has no instance, and the indexing below would
            // then throw; the other Get methods share this precondition.
            var item = GetFirst("Win32_Processor");
            // A property that is missing or null stays null through ?.; other values become text,
            // so a numeric MaxClockSpeed of 3000 yields "3000".
            return new DeviceProcessor
            {
                Caption = item["Caption"]?.ToString(),
                DeviceID = item["DeviceID"]?.ToString(),
                Manufacturer = item["Manufacturer"]?.ToString(),
                MaxClockSpeed = item["MaxClockSpeed"]?.ToString(),
                Name = item["Name"]?.ToString(),
                SocketDesignation = item["SocketDesignation"]?.ToString()
            };
        }

        public DeviceSystemEnclosure GetDeviceSystemEnclosure()
        {
            var item = GetFirst("Win32_SystemEnclosure");
            return new DeviceSystemEnclosure
            {
                Manufacturer = item["Manufacturer"]?.ToString(),
                Model = item["Model"]?.ToString(),
                LockPresent = item["LockPresent"]?.ToString(),
                SerialNumber = item["SerialNumber"]?.ToString(),
                SMBIOSAssetTag = item["SMBIOSAssetTag"]?.ToString(),
                SecurityStatus = item["SecurityStatus"]?.ToString()
            };
        }

        public DeviceComputerSystem GetDeviceComputerSystem()
        {
            var item = GetFirst("Win32_ComputerSystem");
            return new DeviceComputerSystem
            {
                Domain = item["Domain"]?.ToString(),
                Manufacturer = item["Manufacturer"]?.ToString(),
                Model = item["Model"]?.ToString(),
                Name = item["Name"]?.ToString(),
                PrimaryOwnerName = item["PrimaryOwnerName"]?.ToString(),
                TotalPhysicalMemory = item["TotalPhysicalMemory"]?.ToString()
            };
        }

        public DeviceOperatingSystem GetDeviceOperatingSystem()
        {
            var item = GetFirst("Win32_OperatingSystem");
            // The model's OperatingSystem field holds WMI's Caption property.
            return new DeviceOperatingSystem
            {
                OperatingSystem = item["Caption"]?.ToString(),
                Organization = item["Organization"]?.ToString(),
                BuildNumber = item["BuildNumber"]?.ToString(),
                RegisteredUser = item["RegisteredUser"]?.ToString(),
                SerialNumber = item["SerialNumber"]?.ToString(),
                Version = item["Version"]?.ToString()
            };
        }

        public DeviceDiskDrive GetDeviceDiskDrive()
        {
            var item = GetFirst("Win32_DiskDrive");
            return new DeviceDiskDrive
            {
                Partitions = item["Partitions"]?.ToString(),
                DeviceID = item["DeviceID"]?.ToString(),
                Model = item["Model"]?.ToString(),
                Size = item["Size"]?.ToString(),
                Caption = item["Caption"]?.ToString(),
                SerialNumber = item["SerialNumber"]?.ToString()
            };
        }

        public DeviceBIOS GetDeviceBIOS()
        {
            var item = GetFirst("Win32_BIOS");
            return new DeviceBIOS
            {
                SMBIOSBIOSVersion = item["SMBIOSBIOSVersion"]?.ToString(),
                Manufacturer = item["Manufacturer"]?.ToString(),
                Name = item["Name"]?.ToString(),
                SerialNumber = item["SerialNumber"]?.ToString(),
                Version = item["Version"]?.ToString()
            };
        }

        /// <summary>
        /// Runs WQL SELECT * FROM the given class and returns its first instance, or null when
        /// there is none; FirstOrDefault runs before the using disposes the searcher, so the result
        /// is read first.
        /// </summary>
        private static ManagementBaseObject GetFirst(string className)
        {
            using var searcher = new ManagementObjectSearcher($"SELECT * FROM {className}");
            return searcher.Get().Cast<ManagementBaseObject>().FirstOrDefault();
        }
    }
}
