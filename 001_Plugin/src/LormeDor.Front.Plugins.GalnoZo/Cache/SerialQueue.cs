/*
 * Runs queued work one item after another on thread-pool tasks, chaining each onto the previous
 * one under a lock, and lets Dispose wait for the last.
 */
using System;
using System.Threading.Tasks;

namespace LormeDor.Front.Plugins.GalnoZo.Cache
{
    class SerialQueue : IDisposable
    {
        private readonly object _locker = new object();

        /// <summary>
        /// Weak, so a finished chain can be collected; the next Enqueue then starts fresh with
        /// Task.Run.
        /// </summary>
        private WeakReference<Task> _lastTask;

        public Task Enqueue(Action action)
        {
            return Enqueue(() =>
            {
                action();
                return (object)null;
            });
        }

        public Task<T> Enqueue<T>(Func<T> function)
        {
            lock (_locker)
            {
                Task last = null;
                Task<T> newTask = null;

                if (_lastTask != null && _lastTask.TryGetTarget(out last))
                {
                    // Default ContinueWith runs even if the previous action threw, so one failure
                    // does not stop later work.
                    newTask = last.ContinueWith(_ => function());
                }
                else
                {
                    newTask = Task.Run(function);
                }

                _lastTask = new WeakReference<Task>(newTask);

                return newTask;
            }
        }

        public void Dispose()
        {
            lock (_locker)
            {
                    Task last;
                if (_lastTask != null && _lastTask.TryGetTarget(out last))
                {
                    // Wait rethrows a failure of the last action as an AggregateException.
                    last.Wait();
                }
            }
        }
    }
}
