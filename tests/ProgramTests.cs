/*
 * Runs WelvoBex.exe end to end under mono with redirected standard input and output. stubs/bin is
 * placed ahead of PATH, and WMI_DATA names a machine file written once by SystemInfoTests.
 * WithServer starts RegistrationServer.exe at the exe's own BASEADDRESS and waits for its first
 * printed line. It then runs the sessions while the server is up, and kills the server afterwards
 * so that its log can be returned. The tests compare the exe's output with what an in-process
 * SystemInfo computes from the same file, and with the key and authCookie the server logged.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace WelvoBex.Tests
{
    /// <summary>
    /// Runs WelvoBex.exe as a user does, against the registration stand-in listening at the
    /// BASEADDRESS of the exe's own config, with stubs/bin first on PATH.
    /// </summary>
    public class ProgramTests
    {
        static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Climbs four directories from the test output directory to reach stubs/bin, so
        /// executables there are found before any others of the same name.
        /// </summary>
        static readonly string Browsers = Path.GetFullPath(Path.Combine(Dir, "..", "..", "..", "..", "stubs", "bin"));
        /// <summary>
        /// Created once and shared by every test in the class; the file is never deleted.
        /// </summary>
        static readonly string Machine = SystemInfoTests.WriteMachine();

        static string Setting(string name)
        {
            // Reads the value of the add element whose key matches; First throws if the config
            // lacks that setting.
            return XDocument.Load(Path.Combine(Dir, "WelvoBex.exe.config")).Descendants("add")
                .First(e => (string)e.Attribute("key") == name).Attribute("value").Value;
        }

        static Process Start(string exe, string arguments)
        {
            // The path is quoted so that a directory containing spaces stays one argument to mono.
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(Dir, exe) + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            start.EnvironmentVariables["PATH"] = Browsers + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
            // The child gets the file explicitly; tests that also call SystemInfo in-process set
            // the variable in their own environment.
            start.EnvironmentVariables["WMI_DATA"] = Machine;
            return Process.Start(start);
        }

        static string Run(string arguments, string input)
        {
            using (Process process = Start("WelvoBex.exe", arguments))
            {
                // One line answers the exe's prompt; closing stdin makes any later read see end of
                // stream instead of blocking.
                process.StandardInput.WriteLine(input);
                process.StandardInput.Close();
                // Reading to the end before WaitForExit keeps a full output pipe from stalling the
                // child.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        /// <summary>
        /// Runs the user's sessions against a stand-in server accepting the given client code and
        /// returns what the server printed.
        /// </summary>
        static string WithServer(string acceptedCode, Action sessions)
        {
            StringBuilder log = new StringBuilder();
            ManualResetEvent listening = new ManualResetEvent(false);
            using (Process server = Start("RegistrationServer.exe", Setting("BASEADDRESS") + " " + acceptedCode))
            {
                // The handler runs on another thread, hence the lock; the server's first line sets
                // the event to show it is listening.
                server.OutputDataReceived += (sender, e) => { lock (log) { log.AppendLine(e.Data); } listening.Set(); };
                server.BeginOutputReadLine();
                Assert.True(listening.WaitOne(30000), "server did not start");
                try
                {
                    sessions();
                }
                finally
                {
                    // The server loops forever, so killing it is the only stop; doing so in
                    // finally frees the port even when a session throws.
                    server.Kill();
                    server.WaitForExit();
                }
            }
            return log.ToString();
        }

        [Fact]
        public void ShowPrintsMachineNameAndIdentifiers()
        {
            Environment.SetEnvironmentVariable("WMI_DATA", Machine);
            Model.SystemInfoModel expected = new SystemInfo().SystemInformations();

            string output = Run("show", "");

            // Expects "System Name :" plus the machine name, then one "Name :Key" line per
            // identifier; splitting on newlines drops the empty trailing entry.
            Assert.Equal(new[] { "System Name :" + Environment.MachineName }.Concat(expected.AuthKeys.Select(k => k.Name + " :" + k.Key)),
                output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));
        }

        [Fact]
        public void RegisterPostsIdentifiersAndOpensChosenBrowser()
        {
            string clientCode = Setting("CLIENTCODE");
            string chrome = null, firefox = null;
            string log = WithServer(clientCode, () =>
            {
                // One lower-case and one upper-case answer, so the choice letter is accepted in
                // either case.
                chrome = Run("", "c");
                firefox = Run("", "F");
            });

            Environment.SetEnvironmentVariable("WMI_DATA", Machine);
            SystemInfo info = new SystemInfo();
            // Rebuilds the string the server logs, with the browser code appended as a device_type
            // entry after the identifiers.
            string keys = string.Join(";", info.SystemInformations().AuthKeys.Select(k => k.Name + "=" + k.Key)) + ";device_type=" + info.GetBrowser();
            string[] registrations = log.Split('\n').Where(l => l.StartsWith("Registration")).ToArray();
            Assert.Equal(2, registrations.Length);
            Assert.All(registrations, r => Assert.Contains("client " + clientCode + ": " + keys + " -> status True", r));
            Assert.Contains("C for Chrome.", chrome);
            Func<string, string> issuedUrl = registration =>
            {
                // For "…status True, key AB12, authCookie 9f", the split gives a prefix, "AB12"
                // and "9f"; Trim strips a trailing carriage return.
                string[] issued = registration.Split(new[] { "key ", ", authCookie " }, StringSplitOptions.None);
                return Setting("BASEADDRESS") + "/account/login?key=" + issued[1] + "&authKey=" + issued[2].Trim() + "&client=" + clientCode;
            };
            // Registrations are logged in the order the runs were made, so the first matches the
            // Chrome run.
            Assert.Contains("chrome opened " + issuedUrl(registrations[0]), chrome);
            Assert.Contains("firefox opened " + issuedUrl(registrations[1]), firefox);
        }

        [Fact]
        public void RefusedRegistrationOpensNothing()
        {
            string output = null;
            // Appending "1" makes the accepted code differ from the exe's own (123 becomes 1231),
            // so the server answers status false.
            string log = WithServer(Setting("CLIENTCODE") + "1", () => output = Run("", "c"));

            Assert.Contains("status False", log);
            Assert.DoesNotContain("Please select", output);
            Assert.DoesNotContain("opened", output);
        }

        [Fact]
        public void UnreachableServiceIsReportedAndOpensNothing()
        {
            // No server is started here, so the exe's request cannot connect; it must still print
            // some message.
            string output = Run("", "c");

            Assert.NotEqual("", output.Trim());
            Assert.DoesNotContain("Please select", output);
            Assert.DoesNotContain("opened", output);
        }
    }
}
