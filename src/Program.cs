/*
 * Console entry point that either prints the collected machine identifiers or registers the device
 * with a web service and opens a login page. Registration first looks for a key in the in-process
 * memory cache. On a miss it configures the shared HttpClient, posts the SystemInfo snapshot plus
 * the default-browser code, caches the returned key for fifteen days, and launches a browser with
 * key, auth cookie and client code in the query string. On a hit it opens the login URL with only
 * the cached key. Errors are printed, and the console waits for input.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Caching;
using System.Threading.Tasks;

namespace WelvoBex
{
    public class Program
    {
        /// <summary>
        /// Shared across calls, so the base address and headers set once in RegisterDevice apply to
        /// every later request.
        /// </summary>
        static HttpClient client = new HttpClient();
        /// <summary>
        /// Holds one SystemInfoModel that each SystemInformations call overwrites and returns.
        /// </summary>
        static SystemInfo info = new SystemInfo();
        static void Main(string[] args)
        {
            // Only an exact, case-sensitive first argument of show selects listing mode; any other
            // argument, or none, registers.
            if (args.Length > 0 && args[0] == "show")
            {
                // Main is synchronous, so Wait blocks until the task ends; without it the process
                // could exit before the work finishes.
                show().Wait();
            }
            else
            {
                RegisterDevice().Wait();
            }
        }

        static async Task RegisterDevice()
        {
            try
            {
                ObjectCache cache = MemoryCache.Default;
                // The as cast yields null both when no entry exists and when the entry is not a
                // string, so either case leads to a new registration.
                string cachedKey = cache["KEY"] as string;
                if (cachedKey == null)
                {
                    //client, set up once: an HttpClient that has sent a request refuses changes
                    if (client.BaseAddress == null)
                    {
                        client.BaseAddress = new Uri(ConfigurationManager.AppSettings["BASEADDRESS"]);
                        client.DefaultRequestHeaders.Accept.Clear();
                        client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                        client.DefaultRequestHeaders.Add("APIKEY", "YOUR_API_KEY");
                    }

                    Model.Response registration = await RequestKeyAsync();
                    CacheItemPolicy cacheItemPolicy = new CacheItemPolicy();
                    // AbsoluteExpiration drops the key fifteen days from now, however often it is
                    // read.
                    cacheItemPolicy.AbsoluteExpiration = DateTime.Now.AddDays(15.0);
                    // A false status leaves the cache empty and shows no menu, so a later call
                    // registers again.
                    if (registration.status)
                    {
                        cache.Set("KEY", registration.key, cacheItemPolicy);
                        Console.WriteLine("################################################");
                        Console.WriteLine("##############   QUALELIA TECHNOLOGIES   ############");
                        Console.WriteLine("############## Device Authenticator ############");
                        Console.WriteLine("################################################");
                        Console.WriteLine("");
                        Console.WriteLine("Please select an option and enter.");
                        Console.WriteLine("");
                        Console.WriteLine("C for Chrome.");
                        Console.WriteLine("F for Firefox.");
                        Console.WriteLine("");
                        Console.WriteLine("Enter key for default.");
                        // ToUpper lets c and f match too. Any other input, including an empty
                        // line, falls to the default, which hands the bare URL to Process.Start so
                        // the system's handler opens it.
                        switch (Console.ReadLine().ToUpper())
                        {
                            case "C":
                                Process.Start("chrome", ConfigurationManager.AppSettings["BASEADDRESS"] + "/account/login?key=" + registration.key + "&authKey=" + registration.authCookie + "&client=" + ConfigurationManager.AppSettings["CLIENTCODE"]);
                                break;
                            case "F":
                                Process.Start("firefox", ConfigurationManager.AppSettings["BASEADDRESS"] + "/account/login?key=" + registration.key + "&authKey=" + registration.authCookie + "&client=" + ConfigurationManager.AppSettings["CLIENTCODE"]);
                                break;
                            default:
                                Process.Start(ConfigurationManager.AppSettings["BASEADDRESS"] + "/account/login?key=" + registration.key + "&authKey=" + registration.authCookie + "&client=" + ConfigurationManager.AppSettings["CLIENTCODE"]);
                                break;
                        }
                    }
                }
                else
                {
                    // The authKey parameter is absent here because only the key, not the auth
                    // cookie, is cached.
                    Process.Start(ConfigurationManager.AppSettings["BASEADDRESS"] + "/account/login?key=" + cachedKey + "&client=" + ConfigurationManager.AppSettings["CLIENTCODE"]);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                // Keeps the console open so the message can be read before the process exits.
                Console.Read();
            }
        }

        /// <summary>
        /// Posts relative to BaseAddress, so RegisterDevice must set BaseAddress before calling
        /// this.
        /// </summary>
        static async Task<Model.Response> RequestKeyAsync()
        {
            var sys_info = info.SystemInformations();
            var browser = info.GetBrowser();
            sys_info.AuthKeys.Add(new Model.Keys { Name = "device_type", Key = browser });
            // A missing CLIENTCODE converts to 0. Non-numeric text throws FormatException, which
            // the catch in RegisterDevice prints.
            sys_info.client_code = Convert.ToDecimal(ConfigurationManager.AppSettings["CLIENTCODE"]);
            // Set before the request so the connection may negotiate TLS 1.0, 1.1 or 1.2.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            HttpResponseMessage response = await client.PostAsJsonAsync("api/core/device/register", sys_info);
            response.EnsureSuccessStatusCode();  // Throw if not a success code.
            // Deserialize the response body.
            return await response.Content.ReadAsAsync<Model.Response>();
        }

        static async Task show()
        {
            // This list has no device_type entry, because only RequestKeyAsync adds it.
            var sys_info = info.SystemInformations();
            Console.WriteLine("System Name :{0}", sys_info.MachineName);
            foreach (var item in sys_info.AuthKeys)
            {
                Console.WriteLine("{0} :{1}", item.Name, item.Key);
            }
            Console.Read();
        }
    }
}
