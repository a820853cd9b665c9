// Stand-in of the GalnoZo tray-recognition server (which cannot be had here) for the GalnoZo iikoFront plug-in.
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;

namespace GalnoZoApi
{
    /// <summary>
    /// Runs GalnoZoApiServer on the given port and token, prints its Url, and waits until SIGINT or
    /// SIGTERM.
    /// </summary>
    internal static class Program
    {
        // dotnet run --project stubs/GalnoZoApi -- <port> <token>
        private static int Main(string[] args)
        {
            if (args.Length != 2 || !int.TryParse(args[0], NumberStyles.None, CultureInfo.InvariantCulture, out var port))
            {
                Console.Error.WriteLine("usage: GalnoZoApi <port> <token>   (port 0 = a free port)");
                return 2;
            }

            using (var stop = new ManualResetEventSlim(false))
            using (PosixSignalRegistration.Create(PosixSignal.SIGINT, ctx => { ctx.Cancel = true; stop.Set(); }))
            using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, ctx => { ctx.Cancel = true; stop.Set(); }))
            using (var server = GalnoZoApiServer.Start(port, args[1]))
            {
                Console.WriteLine(server.Url);
                Console.WriteLine("GalnoZo stand-in API listening; Ctrl+C to stop.");
                stop.Wait();
                Console.WriteLine("stopping");
            }
            return 0;
        }
    }
}
