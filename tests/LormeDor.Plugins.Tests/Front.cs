using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Resto.Front.Api.Host;
using Xunit;

// PluginContext is static, as in iikoFront: one plug-in runs at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LormeDor.Plugins.Tests
{
    internal static class Front
    {
        /// <summary>
        /// Each host gets its own new directory under the temp folder, so data files written by one
        /// test never reach another.
        /// </summary>
        public static FrontHost NewHost() =>
            new FrontHost(Path.Combine(Path.GetTempPath(), "lormedor-tests", Guid.NewGuid().ToString()));

        /// <summary>Waits for what a plug-in does on its own threads (timers, sockets, file queues).</summary>
        public static void WaitFor(Func<bool> condition, int seconds = 10)
        {
            // The condition is checked before the first sleep, so an already true condition
            // returns at once; otherwise it polls every 100 ms and the assert fails the test at
            // the deadline.
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < until, "timed out");
                Thread.Sleep(100);
            }
        }

        public static bool Has(this List<string> records, FrontHost host, string text) =>
            host.Snapshot(records).Any(r => r.Contains(text));
    }
}
