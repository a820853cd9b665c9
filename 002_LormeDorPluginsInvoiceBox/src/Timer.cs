/*
 * Holds one shared System.Threading.Timer; SetTimer must run first, since StartTimer calls Change
 * on whatever was stored.
 */
using System.Threading;

namespace LormeDor.Plugins.Invoicebox
{
  internal static class Timer
  {
    private static System.Threading.Timer timer;

    public static void SetTimer(System.Threading.Timer timer)
    {
      Timer.timer = timer;
    }

    public static void StartTimer(int dueTime, int period)
    {
      timer.Change(dueTime, period);
    }
  }
}
