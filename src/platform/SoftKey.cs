/*
 * Builds a device identifier string by hashing hardware details read through WMI, with a
 * network-interface fallback. GetDeviceIdent joins the MAC address, processor ID and disk model
 * from the WMI helpers, hashes the UTF-8 bytes with MD5 and returns the Base64 text. If any step
 * throws, it logs the error and hashes the first active wired or Wi-Fi interface address instead,
 * returning "unknown" when there is none.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Management;

namespace DalriNo.platform
{
    class SoftKey
    {
        /// <summary>
        /// When several processors are listed, the last one's ProcessorId wins; no instances give
        /// an empty string, and a null ProcessorId throws, which sends GetDeviceIdent to its
        /// fallback.
        /// </summary>
        private static string GetCpuInfo()
        {
            string cpuInfo = "";
            ManagementClass cimobject = new ManagementClass("Win32_Processor");
            var moc = cimobject.GetInstances();
            foreach (ManagementObject mo in moc)
            {
                cpuInfo = mo.Properties["ProcessorId"].Value.ToString();
            }
            return cpuInfo;
        }


        /// <summary>
        /// Get hard disk model
        /// </summary>
        private static string GetHDid()
        {
            // The last disk listed wins; a null model simply joins as empty text in
            // GetDeviceIdent.
            string HDid = "";
            ManagementClass cimobject = new ManagementClass("Win32_DiskDrive");
            var moc = cimobject.GetInstances();
            foreach (ManagementObject mo in moc)
            {
                HDid = (string)mo.Properties["Model"].Value;
            }
            return HDid;
        }

        /// <summary>
        /// Get mac address
        /// </summary>
        private static string GetMacAddress()
        {
            string mac = "";
            ManagementClass mc = new ManagementClass("Win32_NetworkAdapterConfiguration");
            var moc = mc.GetInstances();
            foreach (ManagementObject mo in moc)
            {
                // Only IP-enabled adapters count, and the last such adapter wins; each management
                // object is disposed after it is read.
                if ((bool)mo["IPEnabled"])
                {
                    mac = mo["MacAddress"].ToString();
                }
                mo.Dispose();
            }
            return mac;
        }

        /// <summary>
        /// Get mac address (Another way to read MAC address)
        /// </summary>
        private static List<string> GetMacByNetworkInterface()
        {
            // The fallback in GetDeviceIdent hashes only the first entry of this list, so its
            // result differs from the main path's for the same machine.
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(ni => ni.OperationalStatus == OperationalStatus.Up) // Active network interface
                .Where(ni => ni.NetworkInterfaceType == NetworkInterfaceType.Ethernet || ni.NetworkInterfaceType == NetworkInterfaceType.Wireless80211) // Network interface type is limited to wired or WiFi network type, other network types can also be obtained
                .Select(ni => ni.GetPhysicalAddress().ToString())
                .ToList<string>();
        }

        public static string GetDeviceIdent()
        {
            try
            {
                // MD5 gives 16 bytes, so the Base64 result is 24 characters ending in two '='
                // signs.
                string ident = GetMacAddress() + GetCpuInfo() + GetHDid();
                MD5CryptoServiceProvider md5Hasher = new MD5CryptoServiceProvider();
                byte[] bytes = Encoding.UTF8.GetBytes(ident);
                byte[] hash = md5Hasher.ComputeHash(bytes);
                md5Hasher.Clear();

                return Convert.ToBase64String(hash);
            }
            catch (Exception e)
            {
                NDebug.WriteLine(e);
            }

            // Reached only when the WMI path threw.
            var macList = GetMacByNetworkInterface();
            if (macList.Count > 0)
            {
                string mac = macList[0];
                MD5CryptoServiceProvider md5Hasher = new MD5CryptoServiceProvider();
                byte[] bytes = Encoding.UTF8.GetBytes(mac);
                byte[] hash = md5Hasher.ComputeHash(bytes);
                md5Hasher.Clear();

                return Convert.ToBase64String(hash);
            }

            return "unknown";
        }
    }
}
