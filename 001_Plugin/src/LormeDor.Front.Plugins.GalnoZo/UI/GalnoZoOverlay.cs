/*
 * Places two WPF windows, a SendPhotoButton and a SuggestionOverlay, over the main window of the
 * host front process and keeps them sized and placed to match it. Construction finds that process,
 * creates both windows hidden on the UI dispatcher and installs a Win32 event hook. Each move or
 * resize that ends in that process re-reads the main window rectangle and copies it, inset, to
 * both windows. ChangeCurrentOrder shows or hides the pair as an order becomes current, TakePhoto
 * asks the Observer for a prediction and loads it into the panel, and ReturnItems hands back the
 * items chosen there. Most state is static, so the hook callback and TakePhoto reach the windows
 * without an instance.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using LormeDor.Front.Plugins.GalnoZo.WebApiClient;
using LormeDor.Front.Plugins.GalnoZo.WebApiClient.Dto;
using LormeDor.Front.Plugins.GalnoZo.WebApiClient.Responses;
using LormeDor.Front.UI;
using Resto.Front.Api;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.DataContexts;

namespace LormeDor.Front.Plugins.GalnoZo.UI
{
    internal class GalnoZoOverlay : IDisposable
    {
        /// <summary>
        /// Win32 event sent when a window finishes moving or resizing; it is used as both bounds of
        /// the hook range, so no other event type arrives.
        /// </summary>
        private const uint EVENT_SYSTEM_MOVESIZEEND = 0x000B;

        /// <summary>
        /// Static fields are shared by all instances; constructing another overlay replaces them.
        /// </summary>
        static Observer _observer;

        /// <summary>
        /// Null when no order is current; TakePhoto does nothing then.
        /// </summary>
        public static Guid? CurrentOrder = null;
        
        private static SendPhotoButton buttonWindow;
        private static SuggestionOverlay suggestionWindow;

        internal delegate void WinEventProc(IntPtr hWinEventHook, uint iEvent, IntPtr hWnd, int idObject, int idChild,
            int dwEventThread, int dwmsEventTime);


        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr SetParent(IntPtr hWndChild, IntPtr hWndNewParent);

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, out Rectangle rectangle);

        private struct Rectangle
        {
            public readonly int
                Left,
                Top,
                Right,
                Bottom;
        }

        [DllImport(@"user32.dll", SetLastError = true)]
        internal static extern IntPtr SetWinEventHook(uint eventMin, uint eventMax, IntPtr hmodWinEventProc,
            GalnoZoOverlay.WinEventProc lpfnWinEventProc, int idProcess, int idThread, uint dwflags);

        [DllImport(@"user32.dll")]
        internal static extern int UnhookWinEvent(IntPtr hWinEventHook);

        private const uint WINEVENT_OUTOFCONTEXT = 0;
        private const uint EVENT_SYSTEM_FOREGROUND = 3;

        private IntPtr winHook;
        /// <summary>
        /// Held in a field so the delegate handed to native code stays reachable and is not
        /// collected while the hook is live.
        /// </summary>
        private WinEventProc listener;
        private const string AppProcessName = "iikoFront.Net";

        private static Process iikoFrontProcess;

        public GalnoZoOverlay(Observer observer)
        {
            _observer = observer;
            PrepareWindow();
        }

        private void PrepareWindow()
        {
            // SingleOrDefault yields null when no such process runs and throws when more than one
            // does.
            iikoFrontProcess = Process.GetProcessesByName(AppProcessName).SingleOrDefault();
            UiDispatcher.DispatcherCallback(() =>
                {
                    buttonWindow = new SendPhotoButton
                    {
                        Top = 0,
                        Left = 0
                    };
                    
                    suggestionWindow = new SuggestionOverlay
                    {
                        Top = 0,
                        Left = 0
                    };

                    // Loaded sets only the size; both windows stay at 0,0 until the first move or
                    // resize event repositions them.
                    buttonWindow.Loaded += (object sender, RoutedEventArgs args) =>
                    {
                        var wndHandle = iikoFrontProcess.MainWindowHandle;
                        GetWindowRect(wndHandle, out var rectangle);
                        buttonWindow.Height = rectangle.Bottom - rectangle.Top - 14;
                        buttonWindow.Width = rectangle.Right - rectangle.Left - 14;
                    };

                    suggestionWindow.Loaded += (object sender, RoutedEventArgs args) =>
                    {
                        var wndHandle = iikoFrontProcess.MainWindowHandle;
                        GetWindowRect(wndHandle, out var rectangle);
                        suggestionWindow.Height = rectangle.Bottom - rectangle.Top - 14;
                        suggestionWindow.Width = rectangle.Right - rectangle.Left - 14;
                    };

                    // The hook is installed inside this dispatcher callback, and Windows delivers
                    // out-of-context callbacks on the thread that installed the hook.
                    StartListeningForWindowChanges();

                    buttonWindow.Hide();
                    suggestionWindow.Hide();
                }
            );
        }


        public void StartListeningForWindowChanges()
        {
            listener = EventCallback;
            // Flags 0 means out-of-context delivery; idProcess limits events to the host process
            // and idThread 0 takes all of its threads.
            winHook = SetWinEventHook(EVENT_SYSTEM_MOVESIZEEND, EVENT_SYSTEM_MOVESIZEEND, IntPtr.Zero, listener,
                iikoFrontProcess.Id, 0, 0);
        }

        public void StopListeningForWindowChanges()
        {
            UnhookWinEvent(winHook);
        }

        /// <summary>
        /// Ignores which window moved: any move or resize ending in the process re-reads the main
        /// window rectangle.
        /// </summary>
        private static void EventCallback(IntPtr hWinEventHook, uint iEvent, IntPtr hWnd, int idObject, int idChild,
            int dwEventThread, int dwmsEventTime)
        {
            UiDispatcher.DispatcherCallback(() =>
                {
                    var wndHandle = iikoFrontProcess.MainWindowHandle;
                    GetWindowRect(wndHandle, out var rectangle);
                    // Size is 14 smaller and position 7 further in, so the overlay sits 7 pixels
                    // inside each edge; a main window spanning Left 0 to Right 1920 gives Width
                    // 1906 and Left 7.
                    buttonWindow.Height = rectangle.Bottom - rectangle.Top - 14;
                    buttonWindow.Width = rectangle.Right - rectangle.Left - 14;
                    buttonWindow.Top = rectangle.Top + 7;
                    buttonWindow.Left = rectangle.Left + 7;
                    suggestionWindow.Height = rectangle.Bottom - rectangle.Top - 14;
                    suggestionWindow.Width = rectangle.Right - rectangle.Left - 14;
                    suggestionWindow.Top = rectangle.Top + 7;
                    suggestionWindow.Left = rectangle.Left + 7;
                }
            );
        }

        internal void ChangeCurrentOrder(Guid? currentOrder)
        {
            CurrentOrder = currentOrder;
            // Showing first resets the panel to its collapsed view, so an expanded view from the
            // previous order is not left open; clearing the order hides both windows and empties
            // the lists.
            if (currentOrder != null)
            {
                UiDispatcher.DispatcherCallback(() =>
                {
                    suggestionWindow.HideView();
                    suggestionWindow.Show();
                    buttonWindow.Show();
                });
            }
            else
            {
                UiDispatcher.DispatcherCallback(() =>
                {
                    buttonWindow.Hide();
                    suggestionWindow.Hide();
                    suggestionWindow.Clear();
                });
            }
                
        }
        
        internal void ShowOverlay()
        {
            UiDispatcher.DispatcherCallback(() =>
            {
                buttonWindow.Show();
                suggestionWindow.Show();
            });
        }

        internal void HideOverlay()
        {
            UiDispatcher.DispatcherCallback(() =>
            {
                buttonWindow.Hide();
                suggestionWindow.Hide();
            });
        }

        internal void ChangeCurrentFrame(System.Drawing.Image image)
        {
            UiDispatcher.DispatcherCallback(() => { suggestionWindow.ChangeStreamFrame(image); });
        }

        /// <summary>
        /// The Observer call completes on the caller's thread before any UI work is dispatched; a
        /// null prediction leaves the panel empty but still opens it.
        /// </summary>
        internal static void TakePhoto()
        {
            if (CurrentOrder != null)
            {
                ApiPredictResponse predict = _observer.TakePhoto(CurrentOrder.Value);
                UiDispatcher.DispatcherCallback( () =>
                    {
                        suggestionWindow.Clear();
                        suggestionWindow.Initialize(predict);
                        suggestionWindow.ShowView();
                    }
                );
            }
        }

        internal System.Collections.Generic.List<ApiOrderItem> ReturnItems()
        {
            // Uses the dispatcher's value-returning overload to hand the chosen items back; the
            // panel is then hidden and emptied, so a second call returns an empty list.
            return UiDispatcher.DispatcherCallback<System.Collections.Generic.List<ApiOrderItem>>(() =>
            {
                suggestionWindow.Hide();
                System.Collections.Generic.List<ApiOrderItem> items = suggestionWindow.ReturnItems();
                suggestionWindow.Clear();
                return items;
            });
        }

        public void Dispose()
        {
            // Only the window hook is released here.
            StopListeningForWindowChanges();
        }
    }
}
