namespace Get.Front.SoldaFen.Models.WPF
{
    using System;
    using System.Threading;
    using System.Windows;

    /// <summary>
    /// Starts its own WPF UI thread on first use of the type, so non-UI callers can show windows
    /// through DispatcherCallback.
    /// </summary>
    public class UiDispatcher
    {
        /// <summary>
        /// Runs once, before the first DispatcherCallback, and blocks until the dispatcher is
        /// ready.
        /// </summary>
        static UiDispatcher() => Initialize();

        /// <summary>
        /// Invoke blocks the caller until Callback completes. Without a dispatcher, Callback is
        /// skipped.
        /// </summary>
        public static void DispatcherCallback(Action Callback)
        {
            if (Application.Current?.Dispatcher != null)
            {
                Application.Current.Dispatcher.Invoke(Callback);
            }
        }

        /// <summary>
        /// Returns default(T) unrun when there is no dispatcher.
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
            // WPF needs an STA thread and a message loop. OnExplicitShutdown keeps the loop
            // running after dialogs close.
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

                                // Subscribed before Run so Startup is not missed. The handler
                                // detaches itself after the one signal.
                                app.Startup += startupHandler;

                                // enter the UI thread's message loop
                                app.Run();
                            });

            // set thread parameters
            uiThread.SetApartmentState(ApartmentState.STA);

            // start the thread and wait for the Dispatcher to signal it is ready
            uiThread.Start();

            // The event is disposed only after this wait returns, once Set has run.
            uiThreadStartedSignal.WaitOne();
        }
    }
}
