// Stand-in for WMI (System.Management), whose service is Windows' own and which Mono does not
// implement. It holds only what PelnoNix.RegLicenseUtilities.WMI compiles against and answers its
// queries from this machine: Win32_NetworkAdapterConfiguration from the network interfaces,
// Win32_LogicalDisk "C:" from the root file system. Mono loads it from the program's folder; on
// Windows the framework's own System.Management is used.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> properties;

        internal ManagementBaseObject(Dictionary<string, object> Properties)
        {
            this.properties = Properties;
        }

        public object this[string propertyName]
        {
            get
            {
                return this.properties[propertyName];
            }
        }

        /// <summary>
        /// True when the WHERE condition "Name = Value" (the value quoted or not) holds for this
        /// object.
        /// </summary>
        internal bool Matches(string Condition)
        {
            Match condition = Regex.Match(Condition, @"^\s*(\w+)\s*=\s*'?([^']*?)'?\s*$");
            object value;
            return condition.Success && this.properties.TryGetValue(condition.Groups[1].Value, out value)
                && string.Equals(Convert.ToString(value), condition.Groups[2].Value, StringComparison.OrdinalIgnoreCase);
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(Dictionary<string, object> Properties) : base(Properties)
        {
        }
    }

    public class ManagementObjectCollection
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> Objects)
        {
            this.objects = Objects;
        }

        public ManagementObjectEnumerator GetEnumerator()
        {
            return new ManagementObjectEnumerator(this.objects.GetEnumerator());
        }

        public class ManagementObjectEnumerator : IDisposable
        {
            private List<ManagementObject>.Enumerator inner;

            internal ManagementObjectEnumerator(List<ManagementObject>.Enumerator Inner)
            {
                this.inner = Inner;
            }

            public ManagementBaseObject Current
            {
                get
                {
                    return this.inner.Current;
                }
            }

            public bool MoveNext()
            {
                return this.inner.MoveNext();
            }

            public void Dispose()
            {
            }
        }
    }

    public class ManagementObjectSearcher
    {
        private readonly string query;

        public ManagementObjectSearcher(string queryString)
        {
            this.query = queryString;
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int statfs(string path, byte[] buf);

        /// <summary>
        /// The objects of the queried class that meet its WHERE condition (WMI's two queries both
        /// have one); a class this stand-in does not know gives an empty collection.
        /// </summary>
        public ManagementObjectCollection Get()
        {
            Match query = Regex.Match(this.query, @"\bFROM\s+(\w+)\s+WHERE\s+(.*)$", RegexOptions.IgnoreCase);
            List<ManagementObject> objects = new List<ManagementObject>();
            string className = query.Groups[1].Value;
            if (string.Equals(className, "Win32_NetworkAdapterConfiguration", StringComparison.OrdinalIgnoreCase))
            {
                foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    {
                        objects.Add(new ManagementObject(new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
                        {
                            { "MACAddress", string.Join(":", adapter.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2"))) },
                            { "IPEnabled", adapter.OperationalStatus == OperationalStatus.Up }
                        }));
                    }
                }
            }
            else if (string.Equals(className, "Win32_LogicalDisk", StringComparison.OrdinalIgnoreCase))
            {
                // struct statfs on 64-bit Linux: f_fsid's two ints lie at offset 56; `stat -f -c %i /`
                // prints the first then the second, so the second gives the last 8 hex digits.
                byte[] buffer = new byte[256];
                if (statfs("/", buffer) != 0)
                {
                    throw new InvalidOperationException("statfs(/) failed: " + Marshal.GetLastWin32Error());
                }
                objects.Add(new ManagementObject(new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
                {
                    { "DeviceID", "C:" },
                    { "VolumeSerialNumber", BitConverter.ToUInt32(buffer, 60).ToString("X8") }
                }));
            }
            return new ManagementObjectCollection(objects.Where(item => item.Matches(query.Groups[2].Value)).ToList());
        }
    }
}
