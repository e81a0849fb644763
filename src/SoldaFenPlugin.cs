/*
 * Plugin entry point that, when constructed, connects front-office notifications to handlers for
 * marking, draft-beer and hard-alcohol (Egais) products. It also adds plugin buttons and menu
 * entries, registers cheque task processors, and collects the returned disposables in one list
 * that Dispose releases. Static fields hold shared state: the two feature flags set during type
 * initialisation, API clients, storage services, the database context, and the current screen,
 * order and cafe-session values that ScreenChanged and CafeSessionChanged keep current for the
 * order-change filters. Each edit-time filter fills a captured product list through an out
 * parameter, and its Subscribe callback hands that list to the handler. A startup failure logs the
 * error, shows a message and shuts the plugin down.
 */
using System;
using Resto.Front.Api;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Orders;
using System.Reactive.Linq;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Devices;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;
using Get.Front.SoldaFen.ApiClients.LanroVelApiClient;
using Get.Front.SoldaFen.ApiClients.LanroVelApiClient.DTOs;
using Get.Front.SoldaFen.ApiClients.TsPiotApiClient;
using Get.Front.SoldaFen.ApiClients.TsPiotApiClient.DTOs;
using Get.Front.SoldaFen.ApiClients.TsPiotApiClient.Models;
using Get.Front.SoldaFen.DAL;
using Get.Front.SoldaFen.Draft;
using Get.Front.SoldaFen.Draft.Helpers;
using Get.Front.SoldaFen.HardAlco;
using Get.Front.SoldaFen.HardAlco.Helpers;
using Get.Front.SoldaFen.Interfaces;
using Get.Front.SoldaFen.Marking;
using Get.Front.SoldaFen.Marking.Helpers;
using Get.Front.SoldaFen.Services.InternalServices.Helpers;
using Get.Front.SoldaFen.Services.InternalServices.Logger.Implementations;
using Get.Front.SoldaFen.Services.InternalServices.Logger.Interfaces;
using Get.Front.SoldaFen.Services.InternalServices.Models;
using Get.Front.SoldaFen.Services.IikoServices;
using Get.Front.SoldaFen.Services.IikoServices.ChequeTaskProcessors;
using Get.Front.SoldaFen.Services.IikoServices.Helper;
using Get.Front.SoldaFen.Services.IikoServices.Models;
using Get.Front.SoldaFen.Services.IntegrationServices.Plugins.Models;
using Get.Front.SoldaFen.Services.StorageServices.Implementations;
using Get.Front.SoldaFen.Services.StorageServices.Interfaces;
using Newtonsoft.Json;
using PostSharp.Patterns.Caching;
using PostSharp.Patterns.Caching.Backends;
using ChequeTaskHelper = Get.Front.SoldaFen.Services.IikoServices.Helper.ChequeTaskHelper;
using Get.Front.SoldaFen.ApiClients.CrptApiClient;
using Get.Front.SoldaFen.ApiClients.CrptApiClient.DTOs;

namespace Get.Front.SoldaFen
{
    [PluginLicenseModuleId(LicenseModuleId)]
    public class SoldaFenPlugin : IFrontPlugin
    {
        /// <summary>
        /// Used by the class attribute, so the plugin is tied to this license module number.
        /// </summary>
        public const int LicenseModuleId = 21016318;
        /// <summary>
        /// The closed-order upload and refund filters only act on orders whose id is in this shared
        /// list; this class only reads it and never adds or removes entries.
        /// </summary>
        public static List<Guid> ProcessedOrderId = new List<Guid>();

        /// <summary>
        /// Static fields are initialised in textual order, so this "false" runs first and the out
        /// parameter in LanroVelMarkingToken's initialiser then overwrites it. Moving this
        /// declaration below that initialiser would reset the flag to false after the call and turn
        /// marking back on.
        /// </summary>
        public static readonly bool EgaisDisabled = false;
        /// <summary>
        /// This follows the same ordering rule as EgaisDisabled. This false is assigned first, and
        /// the LanroVelMarkingToken initialiser below then writes the real value through its out
        /// argument, so this declaration must stay above it.
        /// </summary>
        public static readonly bool MarkingDisabled = false;

        /// <summary>
        /// Fetches the marking tokens during type initialisation. Its out argument decides
        /// MarkingDisabled, which gates the marking and draft subscriptions, the order-screen
        /// buttons, the payment and bill hooks and the marking cheque processor.
        /// </summary>
        public static readonly List<Guid> LanroVelMarkingToken =
            Services.IikoServices.IikoService.GetLanroVelMarkingToken(out MarkingDisabled);

        /// <summary>
        /// Its out argument is what sets EgaisDisabled. That flag gates the hard-alcohol
        /// subscriptions and the Egais cheque processor.
        /// </summary>
        public static readonly Guid LanroVelHardAlcoToken =
            Services.IikoServices.IikoService.GetLanroVelEgaisToken(out EgaisDisabled);

        /// <summary>
        /// Added to the subscription list, and the dispose loop skips null entries, so it may be
        /// unassigned when the list is built.
        /// </summary>
        public static Timer _timer;
        /// <summary>
        /// Starts from the host terminal's IsMainTerminal setting and can be overridden by the
        /// IsMainCashDesk setting string. CafeSessionChanged uses it to choose which set of session
        /// fields to refresh.
        /// </summary>
        public static bool IsMainCashDesk;

        #region Settings

        /// <summary>
        /// Both flags are loaded from terminal data in the constructor; these false defaults stay
        /// if startup fails before that point.
        /// </summary>
        public static bool AutosaveGtinEnabled = false;
        public static bool WorkWithPackagesEnabled = false;

        #endregion

        public static readonly ILogger<ProductData> ProductDataLogInstance = new ProductDataLogger();
        public static readonly ILogger<string> MethodTimeTrackingLogInstance = new MethodTimeTrackingLogger();
        public static readonly ILogger<string> TsPiotApiLogInstance = new TsPiotApiLogger();
        public static readonly ILogger<string> LanroVelApiLogInstance = new LanroVelApiLogger();
        public static readonly ILogger<string> CrptApiLogInstance = new CrptApiLogger();

        /// <summary>
        /// Built during type initialisation, so the legacy database migration runs before the
        /// constructor body. The context is also disposed along with the subscriptions.
        /// </summary>
        public static readonly PluginDbContext Context = GetPluginDbContext();

        public static ExternalWaiterInstance WaiterInstance = new ExternalWaiterInstance();

        public static readonly LanroVelApiClient LanroVelApiClientInstance = new LanroVelApiClient();

        public static TerminalData TerminalData;
        public const string TsPiotId = "a7e29c01-8c85-48dc-b466-aba5d3c9f250";
        public static KKTInfo KKTInfo;
        public static readonly TsPiotApiClient TsPiotApiClientInstance = new TsPiotApiClient();
        public static readonly CrptApiClient CrptApiClientInstance = new CrptApiClient();
        /// <summary>
        /// Read once during type initialisation; the methods below call GetHostTerminal again
        /// instead of reading this value.
        /// </summary>
        public static readonly Guid HostTerminalId = PluginContext.Operations.GetHostTerminal().Id;
        public static readonly PluginConfigurations PluginConfigurations = new PluginConfigurations();
        public static readonly ITerminalStorageService TerminalStorageService = new TerminalStorageService();

        public static readonly IBaseStorageService<ValidateCacheResponse> TsPiotResponseStorageService =
            new TsPiotResponseStorageService();

        public static readonly IBaseStorageService<CrptCacheResponse> CrptResponseStorageService =
            new CrptResponseStorageService();

        /// <summary>
        /// This terminal's shift number and open date. They are seeded from stored TerminalData at
        /// startup and refreshed on secondary desks by CafeSessionChanged.
        /// </summary>
        public static string CurrentCafeSessionNumber;
        /// <summary>
        /// Main desk session values. Startup sets them from the first point of sale on any
        /// terminal, and CafeSessionChanged refreshes them only on the main desk. Dates use the
        /// pattern yyyy-MM-ddTHH:mm:ss.
        /// </summary>
        public static string CurrentCafeSessionMainDeskNumber;
        public static string CurrentCafeSessionOpenDate;
        /// <summary>
        /// Id of the order shown on screen, or Guid.Empty. The edit-time OrderChanged filters only
        /// act on events for this order, or for a storno order pointing to it.
        /// </summary>
        public static Guid CurrentEditedOrderId;
        public static IScreen CurrentScreen;
        public static string CurrentCafeSessionMainDeskOpenDate;
        /// <summary>
        /// True on a delivery edit screen that holds an order, or on a closed-order screen showing
        /// a delivery order; false otherwise.
        /// </summary>
        public static bool IsDeliveryOrder;

        /// <summary>
        /// Holds the disposables from subscriptions, buttons, processor registrations, the caching
        /// backend and shared clients, in the order they were added.
        /// </summary>
        private readonly List<IDisposable> _subscriptions;
        /// <summary>
        /// Each processor is registered in the constructor only when its feature flag is off
        /// (marking for this one, Egais for the next).
        /// </summary>
        private readonly ChequeTaskProcessor _chequeTaskProcessor = new ChequeTaskProcessor();
        private readonly ChequeTaskProcessorEgais _chequeTaskProcessorEgais = new ChequeTaskProcessorEgais();

        public static int AspectPriority { get; set; }

        /// <summary>
        /// Falls back to 0.0.0 when the assembly carries no version.
        /// </summary>
        public static string PluginVersion =>
            typeof(SoldaFenPlugin).Assembly.GetName().Version?.ToString() ?? "0.0.0";

        #region Обработка неожиданных ситуаций, которые не нашли свои try catch

        private void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            // Only logs the exception; it does not mark it observed or stop the plugin.
            PluginContext.Log.Error("Необработанное исключение в планировщике задач", e.Exception);
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            PluginContext.Log.Error("Необработанное исключение в домене приложения", (Exception)e.ExceptionObject);
        }

        #endregion

        public SoldaFenPlugin()
        {
            #region Метод вывода в лог не обработанных ошибок

            // Hooked before anything else, so failures in later startup code and in
            // fire-and-forget tasks such as the service install task get logged. Dispose detaches
            // both handlers.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;

            #endregion

            #region Подписки

            // These three lists are captured by the filter and subscribe lambdas below. A filter
            // fills one through an out parameter, and the Subscribe callback for the same event
            // passes it on. This works because Rx calls the callback right after the filter, and
            // any Select, pass for that event.
            List<object> products = null;
            List<object> kegsBeers = null;
            List<object> beerBottle = null;
            // One handler instance per product kind, reused for every matching order change.
            IHandling beerHandling = new DraftProductHandling();
            IHandling hardAlcoHandling = new HardAlcoHandling();
            IHandling bottleBeerHandling = new MarkingProductHandling();

            // The edit-time filters share their guards: feature enabled,
            // LanroVelHandler.IsChangedByPlugin not set, relevant product list non-empty, order
            // not billed, closed or deleted, not a delivery order, and a non-empty
            // CurrentEditedOrderId. The marking and draft filters also require
            // AreThereAnyChangesOfBeer to report a change under their own tag. Features that are
            // off get Disposable.Empty, so the dispose loop treats every entry the same way.
            _subscriptions = new List<IDisposable>
            {
                #region Downtrade для пива

                PluginContext.Notifications.OrderChanged
                    .Where(x => !MarkingDisabled && !LanroVelHandler.IsChangedByPlugin
                                                 && LanroVelHandler.ProductData.MarkingProducts.Any()
                                                 && x.Entity.Status != OrderStatus.Bill
                                                 && x.Entity.Status != OrderStatus.Closed
                                                 && x.Entity.Status != OrderStatus.Deleted
                                                 && x.Entity.Id == CurrentEditedOrderId
                                                 && !(x.Entity is IDeliveryOrder)
                                                 && !CurrentEditedOrderId.Equals(Guid.Empty)
                                                 && MarkingHelper.TryFindMarkingProductInOrder(x.Entity,
                                                     out beerBottle)
                                                 && Services.IikoServices.IikoService
                                                     .AreThereAnyChangesOfBeer(x.Entity,
                                                         beerBottle, "LanroVel_MarkingProducts"))
                    .Subscribe(s => { bottleBeerHandling.Processing(s.Entity, beerBottle); }),

                #endregion

                #region Downtrade для Ликероводки и Туалетной Воды

                PluginContext.Notifications.OrderChanged
                    .Where(e =>
                        {
                            // Excise handling ignores bills, closed, deleted, banquet and delivery
                            // orders. It also ignores any change raised while
                            // LanroVelHandler.IsChangedByPlugin is set.
                            if (!EgaisDisabled && !LanroVelHandler.IsChangedByPlugin
                                               && LanroVelHandler.ProductData.LanroVelDishes.Any()
                                               && e.Entity.Status != OrderStatus.Bill
                                               && e.Entity.Status != OrderStatus.Closed
                                               && e.Entity.Status != OrderStatus.Deleted
                                               && !e.Entity.IsBanquetOrder
                                               && !(e.Entity is IDeliveryOrder))
                            {
                                // && binds tighter than ||, so this matches either the edited
                                // order or an order whose StornedOrderId is the edited order. Only
                                // then does TryGetUnprocessedProducts run and fill products for
                                // the callback.
                                return (e.Entity.Id == CurrentEditedOrderId
                                        || e.Entity.StornedOrderId.HasValue &&
                                        e.Entity.StornedOrderId.Value == CurrentEditedOrderId) &&
                                       !CurrentEditedOrderId.Equals(Guid.Empty) &&
                                       HardAlcoHelper.TryGetUnprocessedProducts(e.Entity, out products);
                            }

                            // When a guard fails, products keeps its value from the last matching
                            // event, but the callback does not run for this event.
                            return false;
                        }
                    )
                    .Select(s => s.Entity)
                    .Subscribe(s => { hardAlcoHandling.Processing(s, products); }),

                #endregion

                #region Downtrade для Розливного пива

                PluginContext.Notifications.OrderChanged
                    .Where(e => !MarkingDisabled && !LanroVelHandler.IsChangedByPlugin
                        && LanroVelHandler.ProductData.KegsBeer.Any()
                        && e.Entity.Status != OrderStatus.Bill
                        && e.Entity.Status != OrderStatus.Closed
                        && e.Entity.Status != OrderStatus.Deleted
                        && e.Entity.Id == CurrentEditedOrderId
                        && !(e.Entity is IDeliveryOrder)
                        && !CurrentEditedOrderId.Equals(Guid.Empty)
                        && DraftHelper.TryFindDraftProductsInOrder(e.Entity, out kegsBeers)
                        && Services.IikoServices.IikoService
                            .AreThereAnyChangesOfBeer(e.Entity, kegsBeers, "LanroVel_Draft"))
                    .Select(s => s.Entity)
                    .Subscribe(s => { beerHandling.Processing(s, kegsBeers); }),

                #endregion

                #region Движения в iiko при добавлении/удалении кода маркировки через сканер товаров

                !MarkingDisabled
                    ? PluginContext.Notifications.OrderEditBarcodeScanned.Subscribe(MarkingBarCodeScanHandling
                        .Processing)
                    : Disposable.Empty,

                #endregion

                #region Разделение заказа по фискальным регистраторам

                PluginContext.Notifications.OrderSplittedByCashRegisters.Subscribe(OrderSplittedByCashRegisters),

                #endregion

                #region Обновление текущей смены

                PluginContext.Notifications.ScreenChanged.Subscribe(ScreenChanged),
                PluginContext.Notifications.CafeSessionChanged.Subscribe(CafeSessionChanged),
                PluginContext.Operations.AddButtonToPluginsMenu("LanroVel: Настройки", x =>
                {
                    // Item1 of the menu callback argument is the view manager that the settings
                    // chooser is shown with.
                    ShowLanroVelSettingsPopup(x.Item1);
                }),

                #endregion

                #region Взаимодействие с итоговым заказом

                !MarkingDisabled
                    ? PluginContext.Notifications.BeforeDoCheque.Subscribe(
                        Services.IikoServices.IikoService.BeforeDoCheque)
                    : Disposable.Empty,
                !MarkingDisabled
                    ? PluginContext.Notifications.BeforeOrderBill.Subscribe(
                        Services.IikoServices.IikoService.BeforeOrderBill)
                    : Disposable.Empty,

                #endregion

                #region Кнопки добавления/удаления розливных напитков

                !MarkingDisabled
                    ? PluginContext.Operations.AddButtonToOrderEditScreen("LanroVel: Напитки на розлив",
                        Services.IikoServices.IikoService.DraftOrderButtonPressed)
                    : Disposable.Empty,

                #endregion

                #region Кнопка добавления/удаления бутылочного пива

                !MarkingDisabled
                    ? PluginContext.Operations.AddButtonToOrderEditScreen("LanroVel: Маркированные товары",
                        Services.IikoServices.IikoService.MarkingProductOrderButtonPressed)
                    : Disposable.Empty,

                #endregion

                #region Кнопка добавления/удаления бутылочного пива в экране заказа на доставку

                !MarkingDisabled
                    ? PluginContext.Operations.AddButtonToDeliveryOrderEditScreen("LanroVel: Маркированные товары",
                        false, true,
                        Services.IikoServices.IikoService.DeliveryMarkingProductOrderButtonPressed).Item2
                    : Disposable.Empty,

                #endregion

                #region Перевод заказов в Draft  при начале закрытия [Выбора оплаты]

                !MarkingDisabled
                    ? PluginContext.Notifications.NavigatingToPaymentScreen.Subscribe(
                        Services.IikoServices.IikoService.NavigatingToPaymentScreen)
                    : Disposable.Empty,

                #endregion

                #region Освобождаемые ресурсы

                _timer,
                LanroVelApiClientInstance,
                TsPiotApiClientInstance,
                Context

                #endregion
            };

            #endregion

            // Runs outside the try below and catches its own errors, so a failed write does not
            // stop startup.
            WritePluginInfoInFile();
            // The memory backend is released with the subscriptions.
            CachingServices.DefaultBackend = new MemoryCachingBackend(ExternalWaiterInstance.MemoryCache);
            _subscriptions.Add(CachingServices.DefaultBackend);
            // Anything thrown from here on reaches the catch, which shuts the plugin down.
            // Disposables already in the list stay there for Dispose.
            try
            {
                LanroVelHandler.InitializeTimer();
                // Passes a default tuple, so this call gets no view manager, unlike the settings
                // menu entry, which passes one.
                IikoService.GetTsPiotInformation(default);

                //Определение главной кассы
                IsMainCashDesk = PluginContext.Operations.GetHostTerminalSettings().IsMainTerminal;
                // A non-blank setting that bool.TryParse accepts overrides the terminal flag. For
                // example, "false" makes a main terminal act as a secondary desk, while an
                // unparsable value such as "1" leaves the terminal flag in place.
                if (!string.IsNullOrWhiteSpace(Properties.Settings.Default.IsMainCashDesk)
                    && bool.TryParse(Properties.Settings.Default.IsMainCashDesk, out var isMainCounter))
                {
                    IsMainCashDesk = isMainCounter;
                }

                // Both flags come from terminal data; the generic type argument is inferred in the
                // second call.
                AutosaveGtinEnabled =
                    IikoService.GetValueFromTerminalData<bool>(data => data.AutosaveGtinEnabled);
                WorkWithPackagesEnabled =
                    IikoService.GetValueFromTerminalData(data => data.WorkWithPackagesEnabled);

                var currentTerminal = PluginContext.Operations.GetHostTerminal();
                // The host terminal is written to the log as JSON before its id is used.
                PluginContext.Log.Info(JsonConvert.SerializeObject(currentTerminal));
                //Считывание данных из локального файла
                
                if (currentTerminal != null)
                {
                    var terminalId = currentTerminal.Id;
                    var localCafeSession =
                        TerminalStorageService
                            .GetById(terminalId);
                    // A terminal with no stored record gets empty-string shift values. The session
                    // fields then start as empty strings, not null.
                    localCafeSession ??= new TerminalData
                    {
                        ShiftNumber = string.Empty,
                        ShiftOpenDate = string.Empty,
                        TerminalId = terminalId
                    };
                    // TerminalData is only set when GetHostTerminal returns a terminal; otherwise
                    // it stays null.
                    TerminalData = localCafeSession;

                    CurrentCafeSessionNumber = localCafeSession.ShiftNumber;
                    CurrentCafeSessionOpenDate = localCafeSession.ShiftOpenDate;
                }

                //Выгрузка актов
                _subscriptions.Add(PluginContext.Notifications.OrderChanged
                    .Where(x =>
                    {
                        // Upload path: a closed order recorded in ProcessedOrderId that still has
                        // unprocessed hard-alcohol products. The product list is discarded because
                        // OrderHardAlcoClosed receives only the order.
                        if (!EgaisDisabled && (x.Entity != null) && x.Entity.Status == OrderStatus.Closed &&
                            ProcessedOrderId.Contains(x.Entity.Id)
                            && HardAlcoHelper.TryGetUnprocessedProducts(x.Entity, out _)
                           )
                        {
                            return true;
                        }

                        return false;
                    })
                    .Select(x => x.Entity)
                    .Subscribe(IikoService.OrderHardAlcoClosed));


                _subscriptions.Add(PluginContext.Notifications.OrderChanged
                    .Where(x =>
                    {
                        // Refund path adds two conditions: not a banquet order, and listed in
                        // IikoService.RefundedOrder. Every order this filter accepts also meets
                        // the upload filter's conditions, so both handlers can receive the same
                        // event.
                        if (!EgaisDisabled && x.Entity != null && x.Entity.Status == OrderStatus.Closed &&
                            !x.Entity.IsBanquetOrder && ProcessedOrderId.Contains(x.Entity.Id) &&
                            IikoService.RefundedOrder.Contains(x.Entity.Id)
                            && HardAlcoHelper.TryGetUnprocessedProducts(x.Entity, out _)
                           )
                        {
                            return true;
                        }

                        return false;
                    })
                    .Select(x => x.Entity)
                    .Subscribe(IikoService.OrderHardAlcoRefund));

                //Отменяет все движения EGaisItems при удалении заказа
                _subscriptions.Add(PluginContext.Notifications.OrderChanged.Where(x =>
                        !EgaisDisabled && x.Entity != null && x.Entity.Status == OrderStatus.Deleted
                    && HardAlcoHelper.TryGetUnprocessedProducts(x.Entity, out _)
                    )
                    .Select(x => x.Entity).Subscribe(IikoService.DeleteEgaIsItemsWhenOrderDeleted));

                // Runs whatever the feature flags are, calling ClearRawSnapshot with the id of
                // every order that ends up closed or deleted.
                _subscriptions.Add(PluginContext.Notifications.OrderChanged
                    .Where(x => x.Entity != null &&
                                (x.Entity.Status == OrderStatus.Closed || x.Entity.Status == OrderStatus.Deleted))
                    .Subscribe(x => ChequeTaskHelper.ClearRawSnapshot(x.Entity.Id)));

                // Logs the points of sale as JSON before the first one is picked as the main
                // register.
                PluginContext.Log.Info("Информация о точках продаж:\n" +
                                       JsonConvert.SerializeObject(PluginContext.Operations
                                           .GetHostTerminalPointsOfSale()));
                // The first point of sale is treated as the main register. If the terminal has no
                // points of sale, or no session is returned for the register, the main desk fields
                // keep their previous values.
                var mainCashRegister = PluginContext.Operations.GetHostTerminalPointsOfSale()?.FirstOrDefault();
                if (mainCashRegister != null)
                {
                    var mainCafeSession = PluginContext.Operations
                        .TryGetCafeSessionByCashRegister(mainCashRegister.CashRegister);
                    if (mainCafeSession != null)
                    {
                        CurrentCafeSessionMainDeskNumber = mainCafeSession.Number.ToString();
                        // Formatted with no offset and no fractional seconds, the same format
                        // CafeSessionChanged writes.
                        CurrentCafeSessionMainDeskOpenDate =
                            mainCafeSession.OpenTime.ToString("yyyy-MM-ddTHH:mm:ss");
                    }
                }

                // The registration result is added to the list, so it is disposed with the rest.
                if (!EgaisDisabled)
                {
                    _subscriptions.Add(
                        PluginContext.Operations
                            .RegisterChequeTaskProcessor(_chequeTaskProcessorEgais));
                }

                if (!MarkingDisabled)
                {
                    _subscriptions.Add(
                        PluginContext.Operations
                            .RegisterChequeTaskProcessor(_chequeTaskProcessor));
                }

                PluginContext.Log.Info(
                    $"============= IsMainCashDesk[{IsMainCashDesk}] | IsHardModeBeer [{Properties.Settings.Default.IsHardModeBeer}] =============");
                PluginContext.Log.Info("HardAlco LanroVel Url: " + Properties.Settings.Default.LanroVelBaseUrl +
                                       "\nBeer LanroVel Url: " + Properties.Settings.Default.XLanroVelBeerUrl);
                // Authenticates with the configured PIN; if this throws, the catch below stops the
                // plugin.
                LanroVelHandler.Credentials =
                    PluginContext.Operations.AuthenticateByPin(Properties.Settings.Default.IikoUserPIN);
                // Shown for ten seconds, and only reached when every startup step above completed.
                PluginContext.Operations.AddNotificationMessage("LanroVel(акцизные марки): Плагин успешно запущен.", "LanroVel",
                    TimeSpan.FromSeconds(10));

                // Started without being awaited. Its exceptions surface only through the
                // unobserved-task handler hooked at the top of the constructor.
                Task.Run(ServiceAppInstallHelper.InstallServiceAppIfNecessary);
            }
            catch (Exception ex)
            {
                var errorString = ex.Message;
                PluginContext.Log.Error($"{ex}");
                PluginContext.Log.Error(errorString);
                // Exact match on the exception message: only this English text is replaced with a
                // localized hint, and any other message is shown unchanged.
                if (errorString == "The main cash desk must have at least one fiscal registrar")
                {
                    errorString = "Главная касса должна иметь хотябы одну настроенную кассу.";
                }

                PluginContext.Operations.AddErrorMessage(
                    "LanroVel(акцизные марки): не удалось запустить плагин.\n" + errorString, "LanroVel");
                // Shutdown is requested after the error message is shown. The constructor then
                // blocks its thread for five seconds before returning.
                PluginContext.Shutdown();
                Thread.Sleep(5000);
            }
        }

        /// <summary>
        /// The tuple carries the original order, the ids of the orders it was split into, and the
        /// user; only the original order is acted on. This subscription is not gated by
        /// EgaisDisabled.
        /// </summary>
        private void OrderSplittedByCashRegisters((IOrder originalOrder, Guid[] newOrderIds, IUser) tuple)
        {
            PluginContext.Log.Info($"Заказ #{tuple.originalOrder.Number}({tuple.originalOrder.Id}) был разделен по фискальным регистраторам.");
            PluginContext.Log.Info($"Новые индентификаторы заказов {JsonConvert.SerializeObject(tuple.newOrderIds)}");
            // Выгружаем removed по "старому" заказу.
            var stampsInfo = HardAlcoHelper.GetActualStampsInfo(tuple.originalOrder);

            // Egais items are removed for the original order only when it still has actual stamp
            // info; an empty result skips the call.
            if (stampsInfo.Count > 0)
            {
                IikoService.DeleteEgaIsItemsOnOrderSplit(tuple.originalOrder);
            }
        }

        private static PluginDbContext GetPluginDbContext()
        {
            // The legacy file lives in the front data directory; the new one is under roaming
            // AppData.
            string frontXmlDir = PluginContext.Integration.GetDataStorageDirectoryPath();
            string legacyPath = Path.Combine(frontXmlDir, "pluginDB.db");
            string newPath = GetPluginDbConnectionPath();

            // Cases: if the new file already exists, it is used without migrating. A successful
            // copy with equal size deletes the legacy file and uses the new one. A size mismatch
            // keeps both files but uses the new one. A blocked or failed migration falls back to
            // the legacy path.
            TryMigrateOldDatabaseIfNeeded(legacyPath, newPath);

            // далее используем newPath (а если миграция не прошла — legacyPath)
            var path = File.Exists(newPath) ? newPath : legacyPath;
            // The context gets whichever path exists, preferring the new one; if neither exists,
            // it still gets the legacy path.
            return new PluginDbContext(path);
        }
        private static void TryMigrateOldDatabaseIfNeeded(string oldPath, string newPath)
        {
            // Once the new file exists, migration is never attempted again.
            if (File.Exists(newPath))
                return;
            DateTime startTime = DateTime.Now;
            SafeMigrationLog("[START] Новая база не найдена. Начинаем миграцию...");
            try
            {
                // проверка занятости старой базы
                if (IsDataBaseFileLocked(oldPath))
                {
                    // A missing legacy file also ends up here. File.Open throws
                    // FileNotFoundException, which is an IOException, so IsDataBaseFileLocked
                    // returns true and migration stops with this message.
                    SafeMigrationLog("Старая база занята другим процессом. Миграция невозможна.");
                    return;
                }

                // создаем папку для новой базы, если нужно
                var newDir = Path.GetDirectoryName(newPath);
                // The target folder is created because File.Copy does not create it. The copy
                // refuses to overwrite a file that appeared after the check above and throws into
                // the catch instead.
                if (!Directory.Exists(newDir))
                {
                    Directory.CreateDirectory(newDir);
                    SafeMigrationLog("Создана директория: " + newDir);
                }

                // копируем (без перезаписи)
                File.Copy(oldPath, newPath, overwrite: false);
                SafeMigrationLog("Файл базы скопирован в новую директорию");
                // сравниваем размеры
                var oldInfo = new FileInfo(oldPath);
                // Equal byte length is the only check that the copy is complete.
                var newInfo = new FileInfo(newPath);

                if (newInfo.Exists && newInfo.Length == oldInfo.Length)
                {
                    // If this delete throws, the catch logs it. The new file already exists, so
                    // GetPluginDbContext still picks it and the legacy file stays behind.
                    File.Delete(oldPath);
                    SafeMigrationLog("Старая база удалена после успешного копирования.");
                    var duration = DateTime.Now - startTime;
                    SafeMigrationLog($"[END] Миграция завершена за {duration.TotalMilliseconds} мс");
                }
                else
                {
                    SafeMigrationLog(
                        $"Размер новой БД не совпадает: старая {oldInfo.Length} байт, новая {newInfo.Length} байт.");
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged; the caller then uses whichever file exists.
                SafeMigrationLog("[ERROR] Ошибка при миграции БД: " + ex.Message);
            }
        }

        /// <summary>
        /// Проверяет, занят ли файл другим процессом.
        /// </summary>
        private static bool IsDataBaseFileLocked(string path)
        {
            // UnauthorizedAccessException is not an IOException, so it is not caught here and
            // reaches the migration catch instead.
            try
            {
                // FileShare.None fails while any other handle is open on the file, whatever that
                // handle's sharing mode. The using closes this probe handle at once, so the probe
                // does not hold the file itself.
                using var fs = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.None);
                // если удалось открыть — файл не заблокирован
                return false;
            }
            catch (IOException)
            {
                // не удалось открыть — файл занят
                return true;
            }
        }

        /// <summary>
        /// Безопасная запись лога миграции.
        /// </summary>
        private static void SafeMigrationLog(string message)
        {
            try
            {
                // File.AppendAllText does not create missing folders. Until the Logs\Plugin
                // directory exists, the write throws, the exception is swallowed, and the console
                // line below is skipped too.
                var logPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "PrivoRio", "Logs", "Plugin", "database_migration.log");

                File.AppendAllText(
                    logPath,
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} | {message}{Environment.NewLine}");

                Console.WriteLine(message);
            }
            catch
            {
                // игнорируем ошибки логирования
            }
        }

        private static string GetPluginDbConnectionPath()
        {
            // Resolves to pluginDB.db in the PrivoRio\Entity folder under the user's roaming
            // AppData.
            return Path.Combine(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    @"PrivoRio\Entity"),
                "pluginDB.db");
        }

        private void ScreenChanged(IScreen screen)
        {
            try
            {
                // A missing order maps to Guid.Empty, which every OrderChanged filter rejects.
                if (screen is IOrderEditScreen orderEditScreen)
                {
                    CurrentEditedOrderId = orderEditScreen.Order?.Id ?? Guid.Empty;
                    CurrentScreen = screen;
                    // A regular edit screen always clears the delivery flag, even if the previous
                    // screen was a delivery one.
                    IsDeliveryOrder = false;
                }
                else if (screen is IDeliveryOrderEditScreen deliveryOrderEditScreen)
                {
                    CurrentEditedOrderId = deliveryOrderEditScreen.Order?.Id ?? Guid.Empty;
                    CurrentScreen = screen;
                    // On a delivery screen, the flag follows whether the screen actually holds an
                    // order.
                    IsDeliveryOrder = CurrentEditedOrderId != Guid.Empty;
                }
                else if (screen is IClosedOrderScreen closedOrderScreen)
                {
                    // A closed order's id is tracked too, so an order whose StornedOrderId equals
                    // it passes the hard-alcohol filter.
                    CurrentEditedOrderId =
                        closedOrderScreen.Order?.Id ?? Guid.Empty;
                    CurrentScreen = screen;
                    IsDeliveryOrder = closedOrderScreen.Order is IDeliveryOrder;
                }
                else
                {
                    // Other screens clear the order id and the delivery flag but leave
                    // CurrentScreen pointing at the last order screen.
                    IsDeliveryOrder = false;
                    CurrentEditedOrderId = Guid.Empty;
                }

                // A null screen matches no branch above and then throws on GetType here, which the
                // catch logs.
                PluginContext.Log.Info(
                    $"Смена экрана [{screen.GetType()}]: Id редактируемого заказа = {CurrentEditedOrderId}");
            }
            catch (Exception e)
            {
                PluginContext.Log.Error($"{e}");
            }
        }

        private void CafeSessionChanged(EntityChangedEventArgs<ICafeSession> obj)
        {
            try
            {
                // Code check data is cleared on every session change, before either branch runs.
                WaiterInstance.ClearCodesCheckData();
                var cafeSessionUpdated = false;

                // The main desk refreshes only the main desk fields, from its first point of sale.
                // If no register or session is found, cafeSessionUpdated stays false and nothing
                // is saved.
                if (IsMainCashDesk)
                {
                    var mainCashRegister = PluginContext.Operations.GetHostTerminalPointsOfSale()?.FirstOrDefault()?
                        .CashRegister;
                    if (mainCashRegister != null)
                    {
                        var mainCafeSession =
                            PluginContext.Operations.TryGetCafeSessionByCashRegister(mainCashRegister);
                        if (mainCafeSession != null)
                        {
                            cafeSessionUpdated = true;
                            CurrentCafeSessionMainDeskNumber = mainCafeSession.Number.ToString();
                            CurrentCafeSessionMainDeskOpenDate =
                                mainCafeSession.OpenTime.ToString("yyyy-MM-ddTHH:mm:ss");
                        }
                    }
                }
                else
                {
                    // Secondary desks prefer the session of their first point of sale and fall
                    // back to the session in the event, so both paths mark an update.
                    var cashRegister = PluginContext.Operations.GetHostTerminalPointsOfSale()?.FirstOrDefault();
                    var cafeSession = cashRegister != null
                        ? PluginContext.Operations.TryGetCafeSessionByCashRegister(cashRegister.CashRegister)
                        : null;
                    if (cafeSession != null)
                    {
                        cafeSessionUpdated = true;
                        CurrentCafeSessionNumber = cafeSession.Number.ToString();
                        CurrentCafeSessionOpenDate = cafeSession.OpenTime.ToString("yyyy-MM-ddTHH:mm:ss");
                    }
                    else
                    {
                        // This fallback reads obj.Entity directly; a null entity would throw and
                        // be logged by the catch.
                        CurrentCafeSessionNumber = obj.Entity.Number.ToString();
                        CurrentCafeSessionOpenDate = obj.Entity.OpenTime.ToString("yyyy-MM-ddTHH:mm:ss");
                        cafeSessionUpdated = true;
                    }
                }

                //Сохраняем данные сессии в локальном хранилище
                if (cafeSessionUpdated)
                {
                    // The main desk pair is checked first even on a secondary desk, because
                    // startup fills it on any terminal. Both branches store a TerminalData built
                    // from the host terminal id, and nothing is stored when neither pair is
                    // complete.
                    var terminalId = PluginContext.Operations.GetHostTerminal().Id;
                    if (!string.IsNullOrEmpty(CurrentCafeSessionMainDeskNumber) &&
                        !string.IsNullOrEmpty(CurrentCafeSessionMainDeskOpenDate))
                    {
                        TerminalStorageService
                            .AddOrUpdate(new TerminalData(terminalId));
                    }
                    else if (!string.IsNullOrEmpty(CurrentCafeSessionNumber) &&
                             !string.IsNullOrEmpty(CurrentCafeSessionOpenDate))
                    {
                        TerminalStorageService.AddOrUpdate(
                            new TerminalData(terminalId));
                    }
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error($"{e}");
            }
        }

        /// <summary>
        /// Кнопка с всплывашкой
        /// </summary>
        /// <param name="viewManager"></param>
        private static void ShowLanroVelSettingsPopup(IViewManager viewManager)
        {
            // The order of these labels fixes the indexes handled in the switch below.
            var operations = new List<string>()
            {
                "Информация о плагине",
                "Работа с GTIN",
                "Расчет объема для фасованных товаров",
                "Проверка связи ТС Пиот"
            };

            // Loops so the chooser reappears after each action; any returned index other than 0 to
            // 3 closes it.
            while (true)
            {
                int idx = viewManager.ShowChooserPopup("LanroVel: Настройки",
                    operations, -1, ButtonWidth.Double);

                switch (idx)
                {
                    case 0:
                        // Each action receives the view manager with a null second tuple item, and
                        // control returns to the chooser afterwards.
                        IikoService.PluginInformation((viewManager, null));
                        break;
                    case 1:
                        IikoService.WorkWithGtin((viewManager, null));
                        break;
                    case 2:
                        IikoService.WorkWithPackages((viewManager, null));
                        break;
                    case 3:
                        IikoService.GetTsPiotInformation((viewManager, null));
                        break;
                    default:
                        return;
                }
            }
        }

        /// <summary>
        /// Записывает текущую версию плагина и токен в файл в %AppData%\PrivoRio\TokenInfo
        /// </summary>
        private void WritePluginInfoInFile()
        {
            try
            {
                // Built from the host terminal id, the executing assembly's name and version, and
                // the configured token as a one-element array. Both update-version fields are
                // written as empty strings.
                var pluginInfo = new PluginInfo();
                pluginInfo.Id = PluginContext.Operations.GetHostTerminal().Id;
                pluginInfo.CurrentVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                pluginInfo.Name = Assembly.GetExecutingAssembly().GetName().Name;

                pluginInfo.LastPostUpdateVersion = "";
                pluginInfo.ActualAvailableVersion = "";
                pluginInfo.Token = new string[] { Properties.Settings.Default.LanroVelToken };

                string pluginInfoString = JsonConvert.SerializeObject(pluginInfo);

                // The folder under roaming AppData is created on first use. The file is named
                // after the host terminal id, and WriteAllText replaces any earlier file.
                var dir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) +
                          @"\PrivoRio\TokenInfo";

                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                File.WriteAllText($"{dir}\\{PluginContext.Operations.GetHostTerminal().Id}.json",
                    pluginInfoString);
            }
            catch (Exception ex)
            {
                // Failures, including an assembly without a version, are logged at Info level and
                // do not interrupt startup.
                PluginContext.Log.Info(ex.Message);
            }
        }

        public void Dispose()
        {
            // Detaches the global handlers hooked in the constructor, then disposes the collected
            // items in the order they were added, skipping null entries.
            AppDomain.CurrentDomain.UnhandledException -= CurrentDomain_UnhandledException;
            TaskScheduler.UnobservedTaskException -= TaskScheduler_UnobservedTaskException;

            foreach (var subscription in _subscriptions)
            {
                subscription?.Dispose();
            }
        }
    }
}
