// Stand-in for the device registration service. Usage: RegistrationServer BASEADDRESS CLIENTCODE...
// POST api/core/device/register reads a Model.SystemInfoModel and answers a Model.Response: status
// true only for an accepted client_code, a key derived from the posted AuthKeys, a new authCookie
// for each registration and url BASEADDRESS/account/login. A request without APIKEY gets 401.
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using WelvoBex;

namespace RegistrationServer
{
    class Program
    {
        static void Main(string[] args)
        {
            string baseAddress = args[0].TrimEnd('/');
            decimal[] accepted = args.Skip(1).Select(decimal.Parse).ToArray();
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(baseAddress + "/");
            listener.Start();
            Console.WriteLine("Listening on {0}/", baseAddress);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                HttpListenerResponse response = context.Response;
                if (context.Request.HttpMethod != "POST" || context.Request.Url.AbsolutePath.TrimEnd('/') != "/api/core/device/register")
                {
                    response.StatusCode = 404;
                }
                else if (context.Request.Headers["APIKEY"] == null)
                {
                    response.StatusCode = 401;
                }
                else
                {
                    Model.SystemInfoModel request = JsonConvert.DeserializeObject<Model.SystemInfoModel>(new StreamReader(context.Request.InputStream).ReadToEnd());
                    string keys = string.Join(";", request.AuthKeys.Select(k => k.Name + "=" + k.Key));
                    Model.Response answer = new Model.Response { status = accepted.Contains(request.client_code), url = baseAddress + "/account/login" };
                    if (answer.status)
                    {
                        using (SHA256 sha = SHA256.Create())
                        {
                            answer.key = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(keys))).Replace("-", "").Substring(0, 32);
                        }
                        answer.authCookie = Guid.NewGuid().ToString("N");
                    }
                    Console.WriteLine("Registration from {0}, client {1:G29}: {2} -> status {3}, key {4}, authCookie {5}", request.MachineName, request.client_code, keys, answer.status, answer.key, answer.authCookie);
                    byte[] body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer));
                    response.ContentType = "application/json";
                    response.OutputStream.Write(body, 0, body.Length);
                }
                response.Close();
            }
        }
    }
}
