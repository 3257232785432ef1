/*
 * Gathers machine identifiers through WMI queries, DNS and the registry. SystemInformations stamps
 * the machine name and current time, then concatenates MAC, BIOS, processor, disk and IPv4 entries
 * into one list. It does this on a single reused model, so each call replaces the previous list
 * and every caller holds the same object. Each WMI helper numbers its entries from 1 in
 * enumeration order, giving names like MAC1 or ProcessorId2. GetBrowser separately maps the ProgId
 * of the default http handler to a two-letter code.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Sockets;

namespace WelvoBex
{
    public class SystemInfo
    {
        /// <summary>
        /// One instance shared by all calls. Entries that callers add to AuthKeys after it is
        /// returned are discarded by the next call, which assigns a new list.
        /// </summary>
        Model.SystemInfoModel informations;

        public SystemInfo()
        {
            informations = new Model.SystemInfoModel();
        }

        public Model.SystemInfoModel SystemInformations()
        {
            informations.MachineName = Environment.MachineName;
            informations.RequestDate = DateTime.Now;
            // The concatenation order fixes the list order: MAC, BIOS, processor, disk, then IP.
            // An exception in any helper aborts the whole call.
            informations.AuthKeys = MacAddress()
                                    .Concat(BIOS())
                                    .Concat(Processor())
                                    .Concat(HardDiscIDs())
                                    .Concat(currentSystemIp()).ToList();
            return informations;
        }

        
         List<Model.Keys> MacAddress()
        {
            List<Model.Keys> models = new List<Model.Keys>();
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_NetworkAdapterConfiguration");
            ManagementObjectCollection instances = searcher.Get();
            int number = 0;
            foreach (ManagementObject mo in instances)
            {
                // Adapters without a MAC are skipped and use no number. With three adapters where
                // only the second has a MAC, the result is a single MAC1 entry.
                if (mo["MACAddress"] != null)
                {
                    number = number + 1;
                    models.Add(new Model.Keys { Name = "MAC" + number.ToString(), Key = mo["MACAddress"].ToString() });
                }
            }
            return models;
        }

         /// <summary>
         /// Every drive is numbered DeviceID1, DeviceID2 in WMI enumeration order; a drive with no
         /// SerialNumber gets a null Key.
         /// </summary>
         List<Model.Keys> HardDiscIDs()
        {
            List<Model.Keys> models = new List<Model.Keys>();

            ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive");
            ManagementObjectCollection instances = searcher.Get();
            int number = 0;
            foreach (ManagementObject mo in instances)
            {
                number = number + 1;
                models.Add(new Model.Keys { Name = "DeviceID" + number.ToString(), Key = mo["SerialNumber"]?.ToString() });
            }
            return models;
        }
        
         List<Model.Keys> Processor()
        {
            List<Model.Keys> models = new List<Model.Keys>();
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Processor");
            ManagementObjectCollection instances = searcher.Get();
            int number = 0;
            foreach (ManagementObject mo in instances)
            {
                number = number + 1;
                models.Add(new Model.Keys { Name = "ProcessorId" + number.ToString(), Key = mo["ProcessorId"].ToString() });
            }
            return models;
        }
        
         List<Model.Keys> BIOS()
        {
            List<Model.Keys> models = new List<Model.Keys>();
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_BIOS");
            ManagementObjectCollection instances = searcher.Get();
            int number = 0;
            foreach (ManagementObject mo in instances)
            {
                number = number + 1;
                models.Add(new Model.Keys { Name = "BIOS" + number.ToString(), Key = mo["SerialNumber"].ToString() });
            }
            return models;
        }

         List<Model.Keys> currentSystemIp()
        {
            List<Model.Keys> models = new List<Model.Keys>();
            // First throws InvalidOperationException when the host resolves no IPv4 address. Only
            // the first IPv4 in the resolver's list is reported, always named ip_address1.
            string ip = Dns.GetHostEntry(Dns.GetHostName())
                .AddressList.First(x => x.AddressFamily == AddressFamily.InterNetwork).ToString();
            models.Add(new Model.Keys { Key = ip, Name = "ip_address1" });
            return models;
        }

        /// <summary>
        /// OT Other
        /// CH Chrome
        /// FX FireFox
        /// SF Safari
        /// OP Opera
        /// </summary>
        /// <returns></returns>
        public string GetBrowser()
        {
            string result = "OT";
            // Reads the current user's chosen http handler; a missing key or Progid value leaves
            // the result at OT.
            using (RegistryKey userChoiceKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\http\UserChoice"))
            {
                if (userChoiceKey != null)
                {
                    object progIdValue = userChoiceKey.GetValue("Progid");
                    if (progIdValue != null)
                    {
                        // Checks run in order on the lowercased ProgId, and the first match wins.
                        // For example, ChromeHTML gives CH, while a ProgId matching none of the
                        // four names stays OT.
                        if (progIdValue.ToString().ToLower().Contains("chrome")) { result = "CH"; }
                        else if (progIdValue.ToString().ToLower().Contains("firefox")) { result = "FX"; }
                        else if (progIdValue.ToString().ToLower().Contains("safari")) { result = "SF"; }
                        else if (progIdValue.ToString().ToLower().Contains("opera")) { result = "OP"; }
                    }
                }
            }
            return result;
        }
    }

}
