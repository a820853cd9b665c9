/*
 * Runs code on one dedicated WPF thread. The first read of the Dispatcher property starts a
 * background STA thread, waits until that thread has published its dispatcher, and leaves it
 * running the message loop. Both DispatcherCallback overloads then block the caller until the
 * delegate has run on that thread. MessagePopup shows its message box through this path.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace LormeDor.Front.UI
{
    /// <summary>
    /// Выполнение кода в потоке WPF: iikoFront вызывает плагин не из UI-потока,
    /// поэтому окна плагинов живут в собственном потоке с диспетчером.
    /// </summary>
    public static class UiDispatcher
    {
        private static readonly object Locker = new object();
        private static Dispatcher _dispatcher;

        private static Dispatcher Dispatcher
        {
            get
            {
                lock (Locker)
                {
                    if (_dispatcher != null)
                        return _dispatcher;

                    var ready = new ManualResetEvent(false);
                    var thread = new Thread(() =>
                    {
                        _dispatcher = Dispatcher.CurrentDispatcher;
                        ready.Set();
                        Dispatcher.Run();
                    });
                    thread.SetApartmentState(ApartmentState.STA);
                    // A background thread does not keep the process alive once the host's other
                    // threads end, even though its message loop never returns.
                    thread.IsBackground = true;
                    thread.Start();
                    // Waiting here ensures _dispatcher is set before it is returned, and holding
                    // the lock stops a second caller from starting another thread.
                    ready.WaitOne();
                    return _dispatcher;
                }
            }
        }

        public static void DispatcherCallback(Action callback)
        {
            Dispatcher.Invoke(callback);
        }

        public static T DispatcherCallback<T>(Func<T> callback)
        {
            return Dispatcher.Invoke(callback);
        }
    }

    /// <summary>Сообщение кассиру во всплывающем окне.</summary>
    public static class MessagePopup
    {
        public static void ShowPopup(string message, string title)
        {
            UiDispatcher.DispatcherCallback(() =>
            {
                MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Information);
            });
        }
    }
}
