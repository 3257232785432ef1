/*
 * Tests SystemInfo against a fake WMI file and Mono's registry. WriteMachine produces a machine
 * with two MAC-bearing adapters around one without a MAC, a BIOS, a processor, and two disks. An
 * optional extra line can be appended, and ProgramTests reuses this machine. Each test sets
 * WMI_DATA in its own process before constructing SystemInfo. The browser test rewrites the
 * current user's http UserChoice Progid and, in finally, removes what it created or restores the
 * saved value.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

// The tests share Mono's registry and the port of the exe's BASEADDRESS.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WelvoBex.Tests
{
    public class SystemInfoTests
    {
        /// <summary>
        /// Under the current user's hive; GetBrowser derives its code from the Progid value here.
        /// </summary>
        const string UserChoice = @"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\http\UserChoice";

        /// <summary>
        /// Writes a WMI description of a machine whose middle adapter has no MAC.
        /// </summary>
        internal static string WriteMachine(string extraLine = "")
        {
            // Each call creates a new temp file, so tests never share edits.
            string path = Path.GetTempFileName();
            File.WriteAllLines(path, new[]
            {
                "Win32_NetworkAdapterConfiguration MACAddress=00:00:5E:00:53:01",
                "Win32_NetworkAdapterConfiguration Description=NoMac",
                "Win32_NetworkAdapterConfiguration MACAddress=00:00:5E:00:53:02",
                "Win32_BIOS SerialNumber=BIOS-1",
                "Win32_Processor ProcessorId=CPU-1",
                "Win32_DiskDrive SerialNumber=DISK-1",
                "Win32_DiskDrive SerialNumber=DISK-2",
                extraLine,
            });
            return path;
        }

        [Fact]
        public void SystemInformationsListsIdentifiersInOrderOnEachCall()
        {
            Environment.SetEnvironmentVariable("WMI_DATA", WriteMachine());
            SystemInfo info = new SystemInfo();
            Model.SystemInfoModel first = info.SystemInformations();
            // Mutating the first result checks that a second call builds a fresh list, without the
            // added device_type entry.
            first.AuthKeys.Add(new Model.Keys { Name = "device_type", Key = "OT" });
            Model.SystemInfoModel second = info.SystemInformations();

            // Names are numbered per kind; the adapter without a MAC gives no entry, so MAC2 holds
            // the third adapter's address.
            Assert.Equal(new[] { "MAC1", "MAC2", "BIOS1", "ProcessorId1", "DeviceID1", "DeviceID2", "ip_address1" }, second.AuthKeys.Select(k => k.Name));
            Assert.Equal(new[] { "00:00:5E:00:53:01", "00:00:5E:00:53:02", "BIOS-1", "CPU-1", "DISK-1", "DISK-2" }, second.AuthKeys.Take(6).Select(k => k.Key));
            // The seventh entry must parse as an IPv4 address.
            Assert.Equal(AddressFamily.InterNetwork, IPAddress.Parse(second.AuthKeys[6].Key).AddressFamily);
        }

        [Fact]
        public void SystemInformationsKeepsDiskWithoutSerialNumber()
        {
            Environment.SetEnvironmentVariable("WMI_DATA", WriteMachine("Win32_DiskDrive Model=NoSerial"));
            // Index 6 follows MAC1, MAC2, BIOS1, ProcessorId1, DeviceID1 and DeviceID2.
            Model.Keys disk = new SystemInfo().SystemInformations().AuthKeys[6];
            Assert.Equal("DeviceID3", disk.Name);
            Assert.Null(disk.Key);
        }

        [Fact]
        public void GetBrowserMapsProgidToBrowserCode()
        {
            string[] parts = UserChoice.Split('\\');
            // Finds the shallowest missing prefix of UserChoice, for example
            // Software\Microsoft\Windows\Shell when only its parents exist; this is null when
            // UserChoice already exists.
            string created = Enumerable.Range(1, parts.Length).Select(n => string.Join("\\", parts.Take(n)))
                .FirstOrDefault(path => { using (RegistryKey key = Registry.CurrentUser.OpenSubKey(path)) { return key == null; } });
            object saved;
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(UserChoice))
            {
                saved = key?.GetValue("Progid");
            }
            try
            {
                // Each pair is a Progid and the code expected for it; IE.HTTP stands for any
                // unmatched handler.
                foreach (string[] pair in new[] { new[] { "ChromeHTML", "CH" }, new[] { "FirefoxURL-308046B0AF4A39CB", "FX" }, new[] { "SAFARIURL", "SF" }, new[] { "OperaStable", "OP" }, new[] { "IE.HTTP", "OT" } })
                {
                    using (RegistryKey key = Registry.CurrentUser.CreateSubKey(UserChoice))
                    {
                        key.SetValue("Progid", pair[0]);
                    }
                    Assert.Equal(pair[1], new SystemInfo().GetBrowser());
                }
                Registry.CurrentUser.DeleteSubKeyTree(UserChoice);
                // With no UserChoice key at all, the result falls back to OT.
                Assert.Equal("OT", new SystemInfo().GetBrowser());
            }
            finally
            {
                if (created != null)
                {
                    // Passing false avoids throwing when the created path was UserChoice itself,
                    // already deleted above.
                    Registry.CurrentUser.DeleteSubKeyTree(created, false);
                }
                else
                {
                    // UserChoice existed before the test but was deleted above, so it is recreated
                    // and its saved Progid put back.
                    using (RegistryKey key = Registry.CurrentUser.CreateSubKey(UserChoice))
                    {
                        if (saved != null)
                        {
                            key.SetValue("Progid", saved);
                        }
                    }
                }
            }
        }
    }
}
