// Stand-in of the Invoicebox payment service (which cannot be had here) for the Invoicebox iikoFront plug-in.
// dotnet run --project stubs/InvoiceboxApi -- <httpPort> <httpsPort>

using System;
using System.Globalization;
using System.Threading;

namespace InvoiceboxApi
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var httpPort = args.Length > 0 ? int.Parse(args[0], CultureInfo.InvariantCulture) : 0;
            var httpsPort = args.Length > 1 ? int.Parse(args[1], CultureInfo.InvariantCulture) : 0;

            using (var stop = new ManualResetEventSlim())
            using (var server = InvoiceboxServer.Start(httpPort, httpsPort))
            {
                server.Log += line => Console.WriteLine(DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + " " + line);
                Console.CancelKeyPress += (sender, e) =>
                {
                    e.Cancel = true;
                    stop.Set();
                };

                Console.WriteLine("Invoicebox stand-in");
                Console.WriteLine("Url:  " + server.Url);
                Console.WriteLine("Gate: " + server.Gate + "  (wss://" + server.Gate + "/v3/gate/rpc?token=...)");
                Console.WriteLine("Ctrl+C to stop.");
                stop.Wait();
                Console.WriteLine("Stopping.");
            }
            return 0;
        }
    }
}
