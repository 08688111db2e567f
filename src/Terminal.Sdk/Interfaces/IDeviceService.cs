/*
 * Hardware and identity lookups for the local machine, so TerminalService can be given
 * DeviceService or another source; DeviceService's Try methods give null when nothing is found.
 */
using System;
using Terminal.Sdk.Models;

namespace Terminal.Sdk.Interfaces
{
    public interface IDeviceService
    {
        Guid? TryGetDeviceGuid();
        string TryGetMacAddress();
        DeviceProcessor GetDeviceProcessor();
        DeviceSystemEnclosure GetDeviceSystemEnclosure();
        DeviceComputerSystem GetDeviceComputerSystem();
        DeviceOperatingSystem GetDeviceOperatingSystem();
        DeviceDiskDrive GetDeviceDiskDrive();
        DeviceBIOS GetDeviceBIOS();
    }
}
