// STAND-IN for the Offer Service, which can't be had here. A small HttpListener program that answers
// internal/RunSanityCheck as the sanity checker calls it, and runs the checks for real: each group is
// checked by opening a TCP connection to its address.
//
//   dotnet run --project stubs/OfferService -- PREFIX API_USER SHARED_SECRET [NAME=HOST:PORT ...]
//
// A request whose Basic credentials are not API_USER:SHARED_SECRET, or that lacks data[runallchecks]
// true, is refused with 401. Every answer is {"Data":{"SanityCheckGroupObjects":[...]},"Errors":[...]}.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Web;

namespace Landenia.OfferService.Stub
{
    public class Program
    {
        private static void Main(string[] args)
        {
            string expectedAuthorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(args[1] + ":" + args[2]));
            var groups = new List<string[]>();
            for (int i = 3; i < args.Length; i++)
            {
                // NAME=HOST:PORT
                string[] group = args[i].Split('=', 2);
                int colon = group[1].LastIndexOf(':');
                groups.Add(new string[] { group[0], group[1].Substring(0, colon), group[1].Substring(colon + 1) });
            }

            var listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            Console.WriteLine("Offer Service stand-in listening on " + args[0]);

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                bool runAllChecks;
                bool.TryParse(HttpUtility.ParseQueryString(body)["data[runallchecks]"], out runAllChecks);

                var results = new List<object>();
                var errors = new List<string>();
                if (!context.Request.Url.AbsolutePath.EndsWith("/internal/RunSanityCheck"))
                {
                    context.Response.StatusCode = 404;
                    errors.Add("Unknown API method: " + context.Request.Url.AbsolutePath);
                }
                else if (context.Request.Headers["Authorization"] != expectedAuthorization)
                {
                    context.Response.StatusCode = 401;
                    errors.Add("Invalid API user or shared secret");
                }
                else if (!runAllChecks)
                {
                    context.Response.StatusCode = 401;
                    errors.Add("data[runallchecks] must be true");
                }
                else
                {
                    foreach (string[] group in groups)
                    {
                        results.Add(new { Name = group[0], Exception = !CanConnect(group[1], int.Parse(group[2])) });
                    }
                }

                byte[] answer = JsonSerializer.SerializeToUtf8Bytes(new { Data = new { SanityCheckGroupObjects = results }, Errors = errors });
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();
            }
        }

        private static bool CanConnect(string host, int port)
        {
            using (var client = new TcpClient())
            {
                try
                {
                    return client.ConnectAsync(host, port).Wait(TimeSpan.FromSeconds(2));
                }
                catch (AggregateException)
                {
                    return false;
                }
            }
        }
    }
}
