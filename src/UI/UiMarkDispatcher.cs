using System;
using System.Windows;
using System.Threading;
using Resto.Front.Api;

namespace Get.Front.SoldaFen.UI
{
    /// <summary>
    /// Обеспечивает выполнение Window.ShowDialog в UI-потоке.
    /// </summary>
    public class UiMarkDispatcher
    {
        /// <summary>
        /// A dedicated STA thread with its own WPF Application is started before first use.
        /// </summary>
        static UiMarkDispatcher()
        {
            Initialize();
        }

        /// <summary>
        /// Выполняет указанный delegate в UI потоке
        /// Метод вернется только когда выполнение delegate будет завершено
        /// </summary>
        public static void DispatcherCallback(Action Callback)
        {

            // With no Application or Dispatcher the callback is skipped silently. The generic
            // overload returns default(T).
            if (System.Windows.Application.Current?.Dispatcher != null)
                System.Windows.Application.Current.Dispatcher.Invoke(Callback);

        }

        /// <summary>
        /// Выполняет указанный function в UI потоке и возвращает результат его выполения
        /// Метод вернется только когда выполнение function будет завершено
        /// </summary>
        public static T DispatcherCallback<T>(Func<T> Callback)
        {
            return System.Windows.Application.Current?.Dispatcher != null
                ? System.Windows.Application.Current.Dispatcher.Invoke(Callback)
                : default(T);
        }

        /// <summary>
        /// Blocks until Startup has fired, so Application.Current is set once the static
        /// constructor returns. OnExplicitShutdown keeps the application alive after each dialog
        /// closes. The Startup handler removes itself after the first signal. Where UiDispatcher
        /// already runs the one Application of the domain, that one is used.
        /// </summary>
        private static void Initialize()
        {
            if (System.Windows.Application.Current != null)
                return;

            using (var uiThreadStartedSignal = new ManualResetEvent(false))
            {
                var uiThread = new Thread(() =>
                {
                    var app = new System.Windows.Application
                    {
                        ShutdownMode = ShutdownMode.OnExplicitShutdown
                    };

                    StartupEventHandler startupHandler = null;
                    startupHandler =
                        (sender, e) =>
                        {
                            uiThreadStartedSignal.Set();
                            app.Startup -= startupHandler;
                        };
                    app.Startup += startupHandler;
                    app.Run();
                });
                uiThread.SetApartmentState(ApartmentState.STA);
                uiThread.Start();

                uiThreadStartedSignal.WaitOne();
            }
        }
    }
}
