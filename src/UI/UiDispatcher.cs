/*
 * Runs delegates synchronously on the WPF application's dispatcher, starting an Application on its
 * own thread when the domain has none. The static constructor calls Initialize before first use
 * and blocks until that application has started, so Application.Current is set for later calls.
 */
using System;
using System.Threading;
using System.Windows;

namespace Get.Front.SoldaFen.UI
{
    public class UiDispatcher
    {
        static UiDispatcher() => Initialize();

        /// <summary>
        /// Without an Application or dispatcher the callback is skipped; the generic overload then
        /// returns default(T).
        /// </summary>
        public static void DispatcherCallback(Action Callback)
        {
            if (Application.Current?.Dispatcher != null)
            {
                Application.Current.Dispatcher.Invoke(Callback);
            }
        }
        public static T DispatcherCallback<T>(Func<T> Callback)
        {
            if (Application.Current?.Dispatcher != null)
            {
                return Application.Current.Dispatcher.Invoke(Callback);
            }
            return default;
        }

        private static void Initialize()
        {
            // A domain holds one Application; where UiMarkDispatcher started it, that one is used.
            if (Application.Current != null)
                return;

            using (var uiThreadStartedSignal = new ManualResetEvent(false))
            {
                var thread = new Thread(() =>
                {
                    // OnExplicitShutdown keeps the dispatcher running after the last dialog
                    // closes.
                    var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };

                    StartupEventHandler startupHandler = null;
                    startupHandler = (_, __) =>
                    {
                        uiThreadStartedSignal.Set();
                        // The handler removes itself after signalling, so it fires once.
                        app.Startup -= startupHandler;
                    };
                    app.Startup += startupHandler;

                    app.Run();
                });

                // WPF requires an STA thread.
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();

                // Blocks until Startup fires, so callers never see Application.Current still null.
                uiThreadStartedSignal.WaitOne();
            }
        }
    }
}
