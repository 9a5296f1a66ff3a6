/*
 * Gathers host facts for reporting: computer and domain names, IPv4 addresses, OS name and build,
 * installed RAM, processor architecture and processor count. It reads them through Win32 calls
 * declared by P/Invoke, the registry, .NET networking classes and the Visual Basic ComputerInfo
 * class. Most methods stand alone. GetNetbiosFullComputerName joins the NetBIOS computer name from
 * GetComputerNameEx with the domain or workgroup name from NetGetJoinInformation. GetOsName
 * appends the result of GetOsBuildNumber. Name and registry lookups that find nothing return null
 * instead of throwing.
 */
using System;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Microsoft.VisualBasic.Devices;

namespace Dravonor.Synapse.VxAgent.Util
{
    public static class SystemInfo
    {
        /// <summary>
        /// lpnSize carries the buffer capacity in characters on input, and on success the number of
        /// characters written.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool GetComputerNameEx(COMPUTER_NAME_FORMAT NameType, [Out] StringBuilder lpBuffer, ref uint lpnSize);

        /// <summary>
        /// A return of 0 means success; the buffer it allocates must then be released with
        /// NetApiBufferFree.
        /// </summary>
        [DllImport("netapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern uint NetGetJoinInformation(String server, ref IntPtr lpBuffer, ref uint netsetupJoinStatus);

        [DllImport("netapi32.dll", SetLastError = true)]
        static extern uint NetApiBufferFree(IntPtr buffer);

        /// <summary>
        /// Values go straight to GetComputerNameEx, so the numbering must match the Win32
        /// enumeration; only the NetBIOS member is used here.
        /// </summary>
        private enum COMPUTER_NAME_FORMAT
        {
            ComputerNameNetBIOS = 0, // computer NetBIOS name
            ComputerNameDnsHostname = 1, // computer DNS hostname
            ComputerNameDnsDomain = 2, // computer DNS domain
            ComputerNameDnsFullyQualified = 3, // computer DNS fully qualified
            ComputerNamePhysicalNetBIOS = 4, // computer physical NetBIOS name
            ComputerNamePhysicalDnsHostname = 5, // computer physical DNS hostname
            ComputerNamePhysicalDnsDomain = 6, // computer physical DNS domain
            ComputerNamePhysicalDnsFullyQualified = 7, // computer physical DNS fully qualified
        }

        public static string GetNetbiosComputerName()
        {
            return (GetComputerNameByFormat(COMPUTER_NAME_FORMAT.ComputerNameNetBIOS));
        }

        /// <summary>
        /// Builds a DNS-style name, e.g. host "ws01" with domain "corp.local" gives
        /// "ws01.corp.local". Without a domain suffix it returns the bare host name.
        /// </summary>
        public static string GetComputerName()
        {
            IPGlobalProperties thisComputer = IPGlobalProperties.GetIPGlobalProperties();
            if (thisComputer == null)
            {
                return null;
            }
            else if (!String.IsNullOrEmpty(thisComputer.DomainName))
            {
                return String.Concat(thisComputer.HostName, ".", thisComputer.DomainName);
            }
            else
            {
                return thisComputer.HostName;
            }
        }

        public class SystemModelIpAddressEntry
        {
            public SystemModelIpAddressEntry(String address)
            {
                Address = address;
            }
            public override String ToString()
            {
                return "address: " + Address;
            }
            public string Address { get; set; }
        }
        public static SystemModelIpAddressEntry[] GetIpV4Addresses()
        {
            String[] allIpaddrStrs = NetworkInterface.GetAllNetworkInterfaces().Select(nic => nic.GetIPProperties())
                .SelectMany(props => props.UnicastAddresses.Select(uipInfo => uipInfo.Address))
                .Where(ipaddr => !IPAddress.IsLoopback(ipaddr) && ipaddr.AddressFamily == AddressFamily.InterNetwork)
                .Select(ipaddr => ipaddr.ToString()).ToArray();
            if (allIpaddrStrs == null)
            {
                return Array.Empty<SystemModelIpAddressEntry>();
            }

            return allIpaddrStrs.Select(addr => new SystemModelIpAddressEntry(addr)).ToArray();
        }

        /// <summary>
        /// This function gets the full OS descriptive name and build number as shown on OS "about" panel.
        /// Note: Windows 11's registry claims "Windows 10", which we newly examine here to work around that.
        /// </summary>
        /// <see cref="https://stackoverflow.com/questions/32234621/windows-10s-os-version-number-differs-in-c-sharp-and-powershell"/>
        /// <see cref="https://www.tenforums.com/general-support/132934-how-identify-windows-version.html"/>
        public static string GetOsName()
        {
            // Each read yields null when the value is missing or is not stored as a string.
            string productName = Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "ProductName", null) as string;
            string displayVersion = Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "DisplayVersion", null) as string;
            string currentBuildNumber = Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "CurrentBuildNumber", null) as string;

            if (productName == null)
            {
                return (null);
            }

            string value = productName;
            if (currentBuildNumber != null)
            {
                int buildNum;
                if (Int32.TryParse(currentBuildNumber, out buildNum))
                {
                    // Example: ProductName "Windows 10 Pro" at build 22631 becomes "Windows 11
                    // Pro", and at build 26100 becomes "Windows 11 or later Pro". With
                    // DisplayVersion "23H2" and UBR 2861 the result is "Windows 11 Pro, 23H2
                    // (22631.2861)". The word boundaries keep "10" inside longer numbers
                    // untouched.
                    if (buildNum >= 22000 && buildNum < 23000)
                    {
                        value = Regex.Replace(value, @"\b10\b", "11");
                    }
                    else if (buildNum >= 23000)
                    {
                        value = Regex.Replace(value, @"\b10\b", "11 or later");
                    }
                }
            }

            if (displayVersion != null)
            {
                value = value + ", " + displayVersion;
            }

            String osBuildNumber = GetOsBuildNumber();
            if (osBuildNumber != null)
            {
                value = value + " (" + osBuildNumber + ")";
            }
            return value;
        }

        /// <summary>
        /// UBR is read as an object, since it need not be a string, and formatted after a dot, e.g.
        /// "22631" and 2861 give "22631.2861". Without UBR only the build number is returned, and
        /// without a build number the result is null.
        /// </summary>
        public static String GetOsBuildNumber()
        {
            string returnValue = null;
            string buildNumber = Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "CurrentBuildNumber", null) as string;
            if (buildNumber != null)
            {
                returnValue = buildNumber;

                object ubr = Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "UBR", null);
                if (ubr != null)
                {
                    returnValue = String.Format("{0}.{1}", buildNumber, ubr);
                }
            }
            return returnValue;
        }

        /// <summary>
        /// Divides the byte count by 1024 three times to get GiB, e.g. 17,179,869,184 bytes gives
        /// 16.0. A value is always returned despite the nullable type.
        /// </summary>
        public static double? GetTotalRam()
        {
            ComputerInfo myComputer = new ComputerInfo();
            
            double ramInBytes = Convert.ToDouble(myComputer.TotalPhysicalMemory);
            double ramInKib = ramInBytes / 1024;
            double ramInMib = ramInKib / 1024;
            double ramInGib = ramInMib / 1024;

            return ramInGib;
        }

        public static string GetProcessorArchitectureDescription()
        {
            // Reads the machine-scope variable rather than the current process's copy, so the
            // result can differ from what the process itself sees.
            return Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE", EnvironmentVariableTarget.Machine);
        }

        public static int? GetProcessorCoreCount()
        {
            // Environment.ProcessorCount counts logical processors, not physical cores, and is
            // never null here.
            return Environment.ProcessorCount;
        }

        /// <summary>
        /// Gets the NetBIOS name of the domain or workgroup the current machine has joined, if any.
        /// </summary>
        /// <returns>The NetBIOS name of the joined domain or workgroup, or null if the query fails.</returns>
        public static String GetNetbiosDomainName()
        {
            // Receives the join status, which is discarded; only the name string is returned.
            uint type = 0;
            IntPtr buffer = IntPtr.Zero;
            // Note: joinStatus will be either
            // NetSetupUnknownStatus(0), NetSetupUnjoined(1), NetSetupWorkgroupName(2), or NetSetupDomainName(3).
            if (NetGetJoinInformation(null, ref buffer, ref type) == 0)
            {
                try
                {
                    return (Marshal.PtrToStringUni(buffer));
                }
                finally
                {
                    // The finally block frees the native buffer even if marshaling the string
                    // throws.
                    NetApiBufferFree(buffer);
                }
            }
            return null;
        }

        /// <summary>
        /// Example: domain "CORP" and computer "WS01" give "CORP\WS01". With no domain or workgroup
        /// the bare computer name is returned, and with no computer name the result is null.
        /// </summary>
        public static String GetNetbiosFullComputerName()
        {
            String netbiosComputerName = GetNetbiosComputerName();
            if (String.IsNullOrEmpty(netbiosComputerName))
            {
                return (null);
            }
            String netbiosDomainName = GetNetbiosDomainName();
            if (!String.IsNullOrEmpty(netbiosDomainName))
            {
                return (netbiosDomainName + @"\" + netbiosComputerName);
            }

            return (netbiosComputerName);
        }

        // -------------- Exposes The Win 2000 API --------------
        private static string GetComputerNameByFormat(COMPUTER_NAME_FORMAT format)
        {
            // Capacity and size must agree; a name longer than the buffer makes the call fail, and
            // null is returned.
            StringBuilder computerName = new StringBuilder(260);
            uint size = 260;
            if (GetComputerNameEx(format, computerName, ref size) == true)
            {
                return (computerName.ToString());
            }
            return null;
        }
    }
}
