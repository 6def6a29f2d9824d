using System;
using System.Management;

namespace PelnoNix.RegLicenseUtilities
{
    /// <summary>
    /// Asks WMI for what identifies this machine: the first IP-enabled network adapter's MAC
    /// address and the serial of volume C. Its exceptions pass to the caller.
    /// </summary>
    public class WMI
    {
        public struct wmiInfo
        {
            public string MACAddress;
            public string volumeSerialC;
        }

        public wmiInfo GetWmiInfo()
        {
            wmiInfo info = new wmiInfo();
            ManagementObjectSearcher adapters = new ManagementObjectSearcher("SELECT MACAddress FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled = True");
            foreach (ManagementObject adapter in adapters.Get())
            {
                // WMI writes 00:11:22:33:44:55; the machine ID uses 00-11-22-33-44-55.
                info.MACAddress = Convert.ToString(adapter["MACAddress"]).Replace(":", "-");
                break;
            }
            ManagementObjectSearcher disks = new ManagementObjectSearcher("SELECT VolumeSerialNumber FROM Win32_LogicalDisk WHERE DeviceID = 'C:'");
            foreach (ManagementObject disk in disks.Get())
            {
                info.volumeSerialC = Convert.ToString(disk["VolumeSerialNumber"]);
                break;
            }
            return info;
        }
    }
}
