namespace Get.Front.SoldaFen.Models.WPF
{
    using System;
    using System.Threading;
    using System.Windows;

    /// <summary>
    /// Starts its own WPF UI thread the first time the type is used, so callers off the UI thread
    /// can show windows through DispatcherCallback.
    /// </summary>
    public class UiMarkDispatcher
    {
        /// <summary>
        /// The static constructor runs Initialize once, before the first DispatcherCallback call,
        /// and blocks that call until the dispatcher is ready.
        /// </summary>
        static UiMarkDispatcher() => Initialize();

        /// <summary>
        /// Invoke is synchronous: the caller waits until Callback has finished. If
        /// Application.Current has no dispatcher, Callback is not run at all.
        /// </summary>
        public static void DispatcherCallback(Action Callback)
        {
            if (Application.Current?.Dispatcher != null)
            {
                Application.Current.Dispatcher.Invoke(Callback);
            }
        }

        /// <summary>
        /// Returns default(T) without running Callback when there is no dispatcher.
        /// </summary>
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
            using var uiThreadStartedSignal = new ManualResetEvent(false);
            // WPF windows need an STA thread with a running message loop. OnExplicitShutdown keeps
            // the loop alive after the last dialog closes, so later calls still have a dispatcher.
            var uiThread = new Thread(
                            () =>
                            {
                                // create the UI thread's Application object (it is sufficient for it simply to exist)
                                var app = new Application
                                {
                                    ShutdownMode = ShutdownMode.OnExplicitShutdown
                                };

                                // when the UI thread's Dispatcher is started, set the signal
                                StartupEventHandler startupHandler = null;
                                startupHandler = (_, _) =>
                                {
                                    // signal that dispatcher is ready
                                    uiThreadStartedSignal.Set();

                                    // clean up
                                    app.Startup -= startupHandler;
                                };

                                // Subscribe before Run so the Startup event cannot fire
                                // unobserved. The handler removes itself so the signal is set only
                                // once.
                                app.Startup += startupHandler;

                                // enter the UI thread's message loop
                                app.Run();
                            });

            // set thread parameters
            uiThread.SetApartmentState(ApartmentState.STA);

            // start the thread and wait for the Dispatcher to signal it is ready
            uiThread.Start();

            // Waits for Startup. The using disposes the event only after this returns, which is
            // after Set has been called.
            uiThreadStartedSignal.WaitOne();
        }
    }
}
