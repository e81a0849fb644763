/*
 * Starts the plugin on the Resto Front API and connects it to orders, screens and cafe sessions.
 * Static fields hold the shared state: the disabled flags, the tokens, the session numbers, the
 * order on screen and the terminal data. The constructor subscribes three OrderChanged pipelines
 * (bottled/marking goods, hard alcohol, keg beer), and each one filters a change and then passes
 * the items it found to an IHandling implementation. ScreenChanged keeps CurrentEditedOrderId in
 * step with the open order screen, which every pipeline checks. CafeSessionChanged saves session
 * data through NotSendedCache, and the constructor reads it back on the next start. Dispose
 * releases what was collected in _subscriptions and removes the global exception handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using Get.Front.SoldaFen.Models;
using Get.Front.SoldaFen.Models.Beer;
using Get.Front.SoldaFen.Models.ChequeTaskProcessors;
using Get.Front.SoldaFen.Models.DTOs;
using Get.Front.SoldaFen.Models.HardAlco;
using Get.Front.SoldaFen.Models.Helpers;
using Get.Front.SoldaFen.Models.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.UI;
using Get.Front.SoldaFen.Models.Cache;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Orders;
using Get.Front.SoldaFen.Properties;
using Newtonsoft.Json;
using PostSharp.Patterns.Caching;
using PostSharp.Patterns.Caching.Backends;
using System.Threading.Tasks;
using System.Reflection;
using Resto.Front.Api.Devices;
using System.IO;
using System.Threading;
using Environment = System.Environment;


namespace Get.Front.SoldaFen
{
    /// <inheritdoc cref="IFrontPlugin" />
    [PluginLicenseModuleId(LicenseModuleId)]
    public class SoldaFenPlugin : IFrontPlugin
    {
        /// <summary>
        /// Passed to the PluginLicenseModuleId attribute on the class, so it must stay a
        /// compile-time constant.
        /// </summary>
        public const int LicenseModuleId = 21016318;

        /// <summary>
        /// Ид подписанных заказов воизбежании дублей
        /// </summary>
        public static List<Guid> ProcessedOrderId = new List<Guid>();

        /// <summary>
        /// Признак, обозначающаий возможность работы плагина с ЕГАИС
        /// </summary>
        public static readonly bool EgaisDisabled = false;

        /// <summary>
        /// Признак, обозначающаий возможность работы плагина с маркировкой
        /// </summary>
        public static readonly bool MarkingDisabled = false;

        /// <summary>
        /// Токены для марок - что бы не сработала перезагрузка терминала когда сессия новая
        /// </summary>
        public static readonly List<Guid> LanroVelMarkingToken =
            LanroVelHelper.GetLanroVelMarkingToken(out MarkingDisabled);

        /// <summary>
        /// Токен для алкоголя - что бы не сработала перезагрузка терминала когда сессия новая
        /// </summary>
        public static readonly Guid LanroVelHardAlcoToken = LanroVelHelper.GetLanroVelEgaisToken(out EgaisDisabled);

        /// <summary>
        /// Все категории
        /// </summary>
        public static readonly IReadOnlyList<IProductCategory> ProductCategories =
            PluginContext.Operations.GetProductCategories();

        /// <summary>
        /// Выбранные каегории разливных из настроек
        /// </summary>
        public static List<Guid> BeerCategory = new List<Guid>();

        /// <summary>
        /// Логирование плагина
        /// </summary>
        public static readonly LogHelper LogInstance = new LogHelper();

        /// <summary>
        /// Отвечает за отказ работы маркировочных товаров
        /// </summary>
        private readonly ChequeTaskProcessor _chequeTaskProcessor = new ChequeTaskProcessor();

        /// <summary>
        /// Отвечает за отказ работы алко товаров
        /// </summary>
        private readonly ChequeTaskProcessorEGAIS _chequeTaskProcessorEgais = new ChequeTaskProcessorEGAIS();

        /// <summary>
        /// Collects every disposable that the constructor registers. Dispose walks it in insertion
        /// order.
        /// </summary>
        private readonly List<IDisposable> _subscriptions;

        /// <summary>
        /// Таймер для получения часовой задержки  
        /// </summary>
        private static Timer _timer;

        /// <summary>
        /// Id текущего касса
        /// </summary>
        public static Guid HostTerminalId = PluginContext.Operations.GetHostTerminal().Id;

        /// <summary>
        /// Клиент для работы с LanroVel
        /// </summary>
        public static LanroVelApiClient LanroVelApiClient;
        
        /// <summary>
        /// Клиент для работы с CrPt
        /// </summary>
        public static CrptApiClient CrptApiClient;

        /// <summary>
        /// Кэш для хранения несоед. данных
        /// </summary>
        public static NotSendedCache NotSendedCache;

        /// <summary>
        /// Приходит ли чек с основной кассы
        /// </summary>
        public static bool IsMainCashDesk;

        /// <summary>
        /// Данные текущего терминала (ини, они должны быть прочиытаны до разрегистрации обработчика)
        /// </summary>
        public static TerminalData TerminalData;

        /// <summary>
        /// Текущий фискально регистратор
        /// </summary>
        public static ExternalWaiterInstance WaiterInstance = new ExternalWaiterInstance();

        /// <summary>
        /// Получение номера текущей сессии для передачи в акцизные марки
        /// </summary>
        public static string CurrentCafeSessionNumber;

        /// <summary>
        /// Получение номера текущей сессии для передачи в акцизные марки у ГК
        /// </summary>
        public static string CurrentCafeSessionMainDeskNumber;

        /// <summary>
        /// Получение даты текущей сессии для передачи в акцизные марки
        /// </summary>
        public static string CurrentCafeSessionOpenDate;

        /// <summary>
        /// Хранит идентификатор редактируемого заказа
        /// </summary>
        public static Guid CurrentEditedOrderId;

        /// <summary>
        /// Хранит информацию о доставочном заказе
        /// </summary>
        public static bool IsDeliveryOrder;

        /// <summary>
        /// Получение даты текущей сессии для передачи в акцизные марки у ГК
        /// </summary>
        public static string CurrentCafeSessionMainDeskOpenDate;

        /// <summary>
        /// Конструктор плагина
        /// </summary>
        public SoldaFenPlugin()
        {
            // A failed check only warns and logs; construction continues.
            if (!LanroVelHelper.CheckCompatible()) //проверка минимальной версии
            {
                PluginContext.Operations.AddWarningMessage(
                    "Система не соответствует минимальным требованиям.\nПлагин будет работать в режиме отправки только марки.\nОбратитесь в техническую поддержку!",
                    "LanroVel");
                PluginContext.Log.Warn(
                    "Система не соответствует минимальным требованиям.\nПлагин будет работать в режиме отправки только марки.\nОбратитесь в техническую поддержку!");
            }

            // Attached before anything else so failures on other threads are logged. Both are
            // detached in Dispose.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;

            // These locals are shared by each pipeline's Where and Subscribe lambdas. The filter
            // fills them through out parameters, and the handler then reads them for the same
            // notification.
            List<object> products = null;
            List<object> kegsBeers = null;
            List<object> beerBottle = null;

            // One handler per pipeline; each one receives the order and the list its filter found.
            IHandling beerHandling = new BeerHandling();
            IHandling hardAlcoHandling = new HardAlcoHandling();
            IHandling bottleBeerHandling = new MarkingProductHandling();

            _subscriptions = new List<IDisposable>();

            // Bottled/marking pipeline, gated by MarkingDisabled.
            _subscriptions.Add(
                PluginContext.Notifications.OrderChanged.Where(x =>
                {
                    // Changes made while LanroVelHandler.IsChangedByPlugin is set are skipped.
                    // This way the plugin's own edits do not start another pass.
                    if (MarkingDisabled || LanroVelHandler.IsChangedByPlugin)
                    {
                        return false;
                    }

                    // Either configured beer categories or known marking products are enough to go
                    // on.
                    if (!BeerCategory.Any() && !LanroVelHandler.ProductData.MarkingProducts.Any())
                    {
                        return false;
                    }

                    // Orders already billed, closed or deleted are not reworked by any of the
                    // three pipelines.
                    if (x.Entity.Status == OrderStatus.Bill || x.Entity.Status == OrderStatus.Closed ||
                        x.Entity.Status == OrderStatus.Deleted)
                    {
                        return false;
                    }

                    // Only the order open in an edit screen is processed, so background changes to
                    // other orders are ignored.
                    if (x.Entity.Id != CurrentEditedOrderId)
                    {
                        return false;
                    }

                    if (CurrentEditedOrderId.Equals(Guid.Empty))
                    {
                        return false;
                    }

                    // On success this sets beerBottle, which the Subscribe handler below uses.
                    if (!BeerHelper.TryFindMarkingProductInOrder(x.Entity, out beerBottle))
                    {
                        return false;
                    }

                    // The final decision rests on this change check. Its key string differs from
                    // the one in the keg pipeline.
                    return BeerHelper.AreThereAnyChangesOfBeer(x.Entity, beerBottle,
                        "LanroVel_BottleBeer");
                }).Subscribe(s => { bottleBeerHandling.Processing(s.Entity, beerBottle); }));

            // Hard-alcohol pipeline, gated by EgaisDisabled and the LanroVelDishes list.
            _subscriptions.Add(PluginContext.Notifications.OrderChanged
                .Where(e =>
                {
                    if (EgaisDisabled || LanroVelHandler.IsChangedByPlugin)
                    {
                        return false;
                    }

                    if (!LanroVelHandler.ProductData.LanroVelDishes.Any())
                    {
                        return false;
                    }

                    if (e.Entity.Status == OrderStatus.Bill || e.Entity.Status == OrderStatus.Closed ||
                        e.Entity.Status == OrderStatus.Deleted)
                    {
                        return false;
                    }

                    // Banquet orders are skipped only in this pipeline.
                    if (e.Entity.IsBanquetOrder)
                    {
                        return false;
                    }

                    if (e.Entity.Id != CurrentEditedOrderId)
                    {
                        return false;
                    }

                    if (CurrentEditedOrderId.Equals(Guid.Empty))
                    {
                        return false;
                    }

                    // Sets products for the handler below.
                    if (!HardAlcoHelper.TryGetUnprocessedProducts(e.Entity, out products))
                    {
                        return false;
                    }

                    // Unlike the beer pipelines there is no extra change check, so any unprocessed
                    // product starts a pass.
                    return true;
                })
                .Select(s => s.Entity).Subscribe(s => { hardAlcoHandling.Processing(s, products); }));

            // Keg beer pipeline, gated by MarkingDisabled and the KegsBeer list.
            _subscriptions.Add(PluginContext.Notifications.OrderChanged.Where(e =>
                {
                    if (MarkingDisabled || LanroVelHandler.IsChangedByPlugin)
                    {
                        return false;
                    }

                    if (!LanroVelHandler.ProductData.KegsBeer.Any())
                    {
                        return false;
                    }

                    if (e.Entity.Status == OrderStatus.Bill || e.Entity.Status == OrderStatus.Closed ||
                        e.Entity.Status == OrderStatus.Deleted)
                    {
                        return false;
                    }

                    if (e.Entity.Id != CurrentEditedOrderId)
                    {
                        return false;
                    }

                    if (CurrentEditedOrderId.Equals(Guid.Empty))
                    {
                        return false;
                    }

                    // Sets kegsBeers for the handler.
                    if (!BeerHelper.TryFindKegsBeerInOrder(e.Entity, out kegsBeers))
                    {
                        return false;
                    }

                    return BeerHelper.AreThereAnyChangesOfBeer(e.Entity, kegsBeers,
                        "LanroVel_KegsBeer");
                })
                .Select(s => s.Entity).Subscribe(s => { beerHandling.Processing(s, kegsBeers); }));

            /// Выбрали заказ в iikowaiter.
            _subscriptions.Add(PluginContext.Notifications.ScreenChanged.Subscribe(ScreenChanged));

            // Session changes refresh the shift number and date used for excise marks.
            _subscriptions.Add(PluginContext.Notifications.CafeSessionChanged.Subscribe(CafeSessionChanged));

            //Добавление в плагины Информация
            _subscriptions.Add(
                PluginContext.Operations.AddButtonToPluginsMenu("LanroVel: Информация",
                    LanroVelHandler.PluginInformation)); //вывод сообщений с ошибками и успешными операциями

            // Cheque hooks, the category button and the order-screen buttons exist only while
            // marking is enabled. The information button above is always added.
            if (!MarkingDisabled)
            {
                _subscriptions.Add(
                    PluginContext.Notifications.BeforeDoCheque.Subscribe(LanroVelHandler.BeforeDoCheque));
                _subscriptions.Add(
                    PluginContext.Operations.AddButtonToPluginsMenu("LanroVel: Категории маркированных товаров",
                        LanroVelHandler.BeerCategory)); //вывод формы выбора категории
                _subscriptions.Add(
                    PluginContext.Operations.AddButtonToOrderEditScreen("LanroVel: Разливное пиво",
                        BeerHelper.BeerOrderButtonPressed)); //вывод формы выбора настроек разлива пива на кнопку окна заказа
                _subscriptions.Add(
                    PluginContext.Operations.AddButtonToOrderEditScreen("LanroVel: Маркированные товары",
                        BeerHelper.MarkingProductOrderButtonPressed)); //вывод формы выбора настроек маркированного тара на кнопку окна заказа
                _subscriptions.Add(
                    PluginContext.Notifications.BeforeOrderBill.Subscribe(LanroVelHandler
                        .BeforeOrderBill)); //вызывается при удалении блюд, закрытии окна заказа
                _subscriptions.Add(
                    PluginContext.Notifications.NavigatingToPaymentScreen.Subscribe(LanroVelHandler
                        .NavigatingToPaymentScreen)); //вызывается перед оплатой
            }

            // _timer is not yet assigned here, so this entry is null. Dispose copes with that
            // through its null-conditional call.
            _subscriptions.Add(_timer);

            // The database file is pluginDB.db in the plugin data storage directory. It is added
            // to _subscriptions so Dispose releases it.
            NotSendedCache = new NotSendedCache(PluginContext.Integration.GetDataStorageDirectoryPath() + "\\pluginDB.db");
            _subscriptions.Add(NotSendedCache);
            LanroVelApiClient = new LanroVelApiClient();
            CrptApiClient = new CrptApiClient();
            // Runs after the clients are created. Its own errors are only logged.
            WritePluginInfoInFile();

            // Points PostSharp caching at a memory backend over
            // ExternalWaiterInstance.MemoryCache. The backend is disposed with the rest.
            PostSharp.Patterns.Caching.CachingServices.DefaultBackend = new MemoryCachingBackend(ExternalWaiterInstance.MemoryCache);
            _subscriptions.Add(PostSharp.Patterns.Caching.CachingServices.DefaultBackend);
            
            // Any exception from here to the end of the block shows an error and shuts the plugin
            // down. Failures above this point leave the constructor unhandled.
            try
            {
                if (int.TryParse(Settings.Default.CheckPeriodInSec, out int period))
                {
                    PluginContext.Log.Info("[LanroVelExciseStump] Initialize checking kegs by the timer");
                    // The setting is in seconds and Timer wants milliseconds: for example "60"
                    // becomes 60000. A due time of 0 fires the first check at once on a
                    // thread-pool thread.
                    period = period * 1000;
                    _timer = new Timer(LanroVelHandler.UpdateDateFromServer, null, 0, period);
                    _subscriptions.Add(_timer);
                    PluginContext.Log.Info("[LanroVelExciseStump] Initializing checking kegs by the timer - DONE");
                }
                else
                {
                    PluginContext.Log.Info(
                        "[LanroVelExciseStump] Initializing checking kegs by the timer - ERROR. Check the config \"CheckPeriodInSec\" field");
                    // A non-numeric setting goes to the catch below, which stops the plugin.
                    throw new Exception("Check the config \"CheckPeriodInSec\" field");
                }

                IsMainCashDesk = PluginContext.Operations.GetHostTerminalSettings().IsMainTerminal;
                // bool.TryParse accepts only "true" or "false" in any letter case. A blank or
                // unparsable value keeps the terminal's own IsMainTerminal.
                if (!string.IsNullOrWhiteSpace(Settings.Default.IsMainCashDesk))
                {
                    if (bool.TryParse(Settings.Default.IsMainCashDesk, out bool isMainCashDesk))
                    {
                        IsMainCashDesk = isMainCashDesk;
                    }
                }

                var terminal = PluginContext.Operations.GetHostTerminal();
                PluginContext.Log.Info(JsonConvert.SerializeObject(terminal));
                if (terminal != null)
                {
                    var terminalId = terminal.Id;
                    // The cached record supplies the saved beer categories and the last shift
                    // number and date. A null category list becomes an empty one.
                    TerminalData = NotSendedCache.GetTerminalDataById(terminalId);
                    BeerCategory = TerminalData.BeerCategory ?? new List<Guid>();
                    CurrentCafeSessionNumber = TerminalData.ShiftNumber;
                    CurrentCafeSessionOpenDate = TerminalData.ShiftOpenDate;
                }

                // A closed order that was processed and still has unprocessed hard-alcohol items
                // goes to OrderHardAlcoClosed.
                _subscriptions.Add(PluginContext.Notifications.OrderChanged
                    .Where(x => !EgaisDisabled && x.Entity.Status == OrderStatus.Closed &&
                                ProcessedOrderId.Contains(x.Entity.Id) && HardAlcoHelper.TryGetUnprocessedProducts(x.Entity, out _))
                    .Select(x => x.Entity).Subscribe(LanroVelHandler.OrderHardAlcoClosed));
                // Adds the non-banquet and RefundedOrder conditions to the closed-order rule. An
                // order that passes this also passes the rule above, so both handlers run for it.
                _subscriptions.Add(PluginContext.Notifications.OrderChanged
                    .Where(x =>
                        !EgaisDisabled && x.Entity.Status == OrderStatus.Closed && !x.Entity.IsBanquetOrder && ProcessedOrderId.Contains(x.Entity.Id) &&
                        LanroVelHandler.RefundedOrder.Contains(x.Entity.Id) && HardAlcoHelper.TryGetUnprocessedProducts(x.Entity, out _))
                    .Select(x => x.Entity).Subscribe(LanroVelHandler.OrderHardAlcoRefund));
                // Deleted orders with unprocessed hard-alcohol items go to OrderHardAlcoDeleted,
                // whatever ProcessedOrderId holds.
                _subscriptions.Add(PluginContext.Notifications.OrderChanged
                    .Where(x => !EgaisDisabled && x.Entity.Status == OrderStatus.Deleted && HardAlcoHelper.TryGetUnprocessedProducts(x.Entity, out _))
                    .Select(x => x.Entity).Subscribe(LanroVelHandler.OrderHardAlcoDeleted));
                


                PluginContext.Log.Info("Points of sale info:\n" + JsonConvert.SerializeObject(PluginContext.Operations.GetHostTerminalPointsOfSale()));
                // Only the first point of sale is used. When there is none, the main-desk session
                // fields stay unset.
                var pointOfSale = PluginContext.Operations.GetHostTerminalPointsOfSale()?.FirstOrDefault();
                if (pointOfSale != null)
                {
                    var mainTerminalSession = PluginContext.Operations.TryGetCafeSessionByCashRegister(pointOfSale.CashRegister);
                    if (mainTerminalSession != null)
                    {
                        CurrentCafeSessionMainDeskNumber = mainTerminalSession.Number.ToString();
                        // The format is year-month-day, a literal T, then 24-hour time with no
                        // fraction or zone. CafeSessionChanged uses the same format.
                        CurrentCafeSessionMainDeskOpenDate = mainTerminalSession.OpenTime.ToString("yyyy-MM-ddTHH:mm:ss");
                    }
                }

                if (!EgaisDisabled)
                {
                    // Each registration result is kept so Dispose can unregister the processor.
                    _subscriptions.Add(PluginContext.Operations.RegisterChequeTaskProcessor(_chequeTaskProcessorEgais));
                }

                if (!MarkingDisabled)
                {
                    _subscriptions.Add(PluginContext.Operations.RegisterChequeTaskProcessor(_chequeTaskProcessor));
                }

                PluginContext.Log.Info(
                    $"============= IsMainCashDesk[{IsMainCashDesk}] | IsHardModeHardAlco[{Settings.Default.IsHardModeHardAlco}] | IsHardModeBeer [{Settings.Default.IsHardModeBeer}] =============");
                PluginContext.Log.Info(
                    $"HardAlco LanroVel Url: {Settings.Default.LanroVelBaseUrl}" +
                    $"\nBeer LanroVel Url: {Settings.Default.XLanroVelBeerUrl}");

                // Signs in with the PIN from the settings and stores the credentials for
                // LanroVelHandler.
                LanroVelHandler.Credentials = PluginContext.Operations.AuthenticateByPin(Settings.Default.IikoUserPIN);

                // TimeSpan(0,0,0,10) is days, hours, minutes, seconds, so the message stays 10
                // seconds.
                PluginContext.Operations.AddNotificationMessage("LanroVel(акцизные марки): Плагин успешно запущен.", "LanroVel", new TimeSpan(0, 0, 0, 10));
            }
            catch (Exception ex)

            {
                var errorMessage = LanroVelHandler.GetErrorMessage(ex);
                PluginContext.Log.Error(string.Format("{0}", ex));
                PluginContext.Log.Error(errorMessage);
                // Only this exact message is replaced with the Russian text; any other message is
                // shown as it is.
                if (errorMessage == "The main cash desk must have at least one fiscal registrar")
                {
                    errorMessage = "Главная касса должна иметь хотя бы одну настроенную кассу.";
                }

                PluginContext.Operations.AddErrorMessage(
                    "LanroVel(акцизные марки): не удалось запустить плагин." + "\n" + errorMessage, "LanroVel");
                // After the shutdown request, the constructor thread is held for five seconds
                // before it returns.
                PluginContext.Shutdown();
                Thread.Sleep(5000);
            }
        }
        public static int AspectPriority { get; set; }

        /// <summary>
        /// Срабатывает после выбора заказа
        /// </summary>
        /// <param name="screen">Открытый экран заказа</param>
        private void ScreenChanged(IScreen screen)
        {
            // Exceptions are logged and not rethrown, so a screen change never fails the
            // notification stream.
            try
            {
                if (screen is IOrderEditScreen orderEditScreen)
                {
                    var id = orderEditScreen.Order?.Id;
                    // A screen with no order resets the id to Guid.Empty, which blocks every
                    // pipeline.
                    CurrentEditedOrderId = id ?? Guid.Empty;

                    PluginContext.Log.Info($"ScreenChanged[{screen.GetType()}]: CurrentEditedOrderId {CurrentEditedOrderId}");
                }
                else if (screen is IDeliveryOrderEditScreen deliveryOrderEditScreen)
                {
                    var id = deliveryOrderEditScreen.Order?.Id;
                    CurrentEditedOrderId = id ?? Guid.Empty;
                    // True only when a delivery order is actually present.
                    IsDeliveryOrder = CurrentEditedOrderId != Guid.Empty;

                    PluginContext.Log.Info($"ScreenChanged[{screen.GetType()}]: CurrentEditedOrderId {CurrentEditedOrderId}");
                }
                else
                {
                    // Both values are cleared on any other screen. The log line is written only
                    // when an order was open before, so plain screen switches are not logged.
                    var wasEditing = CurrentEditedOrderId != Guid.Empty;
                    IsDeliveryOrder = false;
                    CurrentEditedOrderId = Guid.Empty;

                    if (wasEditing)
                    {
                        PluginContext.Log.Info($"ScreenChanged[{screen.GetType()}]: CurrentEditedOrderId {CurrentEditedOrderId}");
                    }
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error($"{e}");
            }
        }

        /// <summary>
        /// Получение номера касса для акцизных марок
        /// </summary>
        private void CafeSessionChanged(EntityChangedEventArgs<ICafeSession> obj)
        {
            try
            {
                // Runs first on every session change, even when the lookups below find nothing.
                ExternalOperations.ClearCodesCheckData();
                var cashierChanged = false;
                // The main desk updates only the MainDesk pair; other terminals update
                // CurrentCafeSessionNumber and CurrentCafeSessionOpenDate.
                if (IsMainCashDesk)
                {
                    var pointOfSale = PluginContext.Operations.GetHostTerminalPointsOfSale()?.FirstOrDefault();
                    if (pointOfSale != null)
                    {
                        var mainTerminalSession = PluginContext.Operations.TryGetCafeSessionByCashRegister(pointOfSale.CashRegister);
                        if (mainTerminalSession != null)
                        {
                            cashierChanged = true;
                            CurrentCafeSessionMainDeskNumber = mainTerminalSession.Number.ToString();
                            CurrentCafeSessionMainDeskOpenDate = mainTerminalSession.OpenTime.ToString("yyyy-MM-ddTHH:mm:ss");
                        }
                    }
                }
                else
                {
                    // The session is taken from the first point of sale's cash register. If that
                    // session is not found, nothing changes and nothing is saved.
                    var pointOfSale = PluginContext.Operations.GetHostTerminalPointsOfSale()?.FirstOrDefault();
                    if (pointOfSale != null)
                    {
                        var mainTerminalSession = PluginContext.Operations.TryGetCafeSessionByCashRegister(pointOfSale.CashRegister);
                        if (mainTerminalSession != null)
                        {
                            cashierChanged = true;
                            CurrentCafeSessionNumber = mainTerminalSession.Number.ToString();
                            CurrentCafeSessionOpenDate = mainTerminalSession.OpenTime.ToString("yyyy-MM-ddTHH:mm:ss");
                        }
                    }
                    else
                    {
                        // Without any point of sale, the session that raised the event is used.
                        CurrentCafeSessionNumber = obj.Entity.Number.ToString();
                        CurrentCafeSessionOpenDate = obj.Entity.OpenTime.ToString("yyyy-MM-ddTHH:mm:ss");
                        cashierChanged = true;
                    }
                }

                if (cashierChanged)
                {
                    var terminalId = PluginContext.Operations.GetHostTerminal().Id;
                    // Whichever condition holds, the saved record carries CurrentCafeSessionNumber
                    // and CurrentCafeSessionOpenDate. Nothing is saved when both pairs of strings
                    // are empty.
                    if (!string.IsNullOrEmpty(CurrentCafeSessionMainDeskNumber) &&
                        !string.IsNullOrEmpty(CurrentCafeSessionMainDeskOpenDate))
                    {
                        // The record also stores BeerCategory, so the constructor restores both on
                        // the next start.
                        NotSendedCache.AddOrUpdateTerminalsData(new TerminalData()
                        {
                            TerminalId = terminalId,
                            ShiftNumber = CurrentCafeSessionNumber,
                            ShiftOpenDate = CurrentCafeSessionOpenDate,
                            BeerCategory = BeerCategory
                        });
                    }
                    else if (!string.IsNullOrEmpty(CurrentCafeSessionNumber) &&
                             !string.IsNullOrEmpty(CurrentCafeSessionOpenDate))
                    {
                        NotSendedCache.AddOrUpdateTerminalsData(new TerminalData()
                        {
                            TerminalId = terminalId,
                            ShiftNumber = CurrentCafeSessionNumber,
                            ShiftOpenDate = CurrentCafeSessionOpenDate,
                            BeerCategory = BeerCategory
                        });
                    }

                    cashierChanged = false;
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(string.Format("{0}", ex));
            }
        }

        /// <summary>
        /// Записывает информацию о плагине в указанную директорию
        /// </summary>
        private void WritePluginInfoInFile()
        {
            try
            {
                // The JSON holds the terminal id, the executing assembly's name and version, two
                // empty version fields and the token.
                var pInfo = new PluginInfo
                {
                    Id = PluginContext.Operations.GetHostTerminal().Id,
                    CurrentVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString(),
                    Name = Assembly.GetExecutingAssembly().GetName().Name,
                };
                pInfo.LastPostUpdateVersion = "";
                pInfo.ActualAvailableVersion = "";
                // An array with exactly one element, taken from the LanroVelToken setting.
                pInfo.Token = new[] { Settings.Default.LanroVelToken };

                var dto = JsonConvert.SerializeObject(pInfo);

                // Path.Combine with a single element returns it unchanged; the subfolders are
                // added to it as a string.
                var path = new[]
                           {
                               Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)
                           };

                // The file is written to ApplicationData\PrivoRio\TokenInfo and is named after the
                // terminal id. The directory is created if it is missing.
                var dir = Path.Combine(path) + @"\PrivoRio\TokenInfo";

                // Creates any missing parent folders as well.
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                // The file name is the terminal Guid in its default hyphenated form. An existing
                // file is overwritten.
                File.WriteAllText(string.Format(@"{0}\{1}.json", dir, PluginContext.Operations.GetHostTerminal().Id), dto);
            }
            catch (Exception ex)
            {
                // Only the message is logged, at Info level, and startup goes on.
                PluginContext.Log.Info(ex.Message);
            }
        }

        /// <summary>
        /// Logs only; the exception stays unobserved.
        /// </summary>
        private void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            PluginContext.Log.Error("Unobserved exception in task scheduler", e.Exception);
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject is cast to Exception for the log call.
            PluginContext.Log.Error("Unhandled exception in app domain", (Exception)e.ExceptionObject);
        }

        public void Dispose()
        {
            // Unsubscribing the static events stops them from keeping this instance alive or
            // logging after disposal.
            AppDomain.CurrentDomain.UnhandledException -= CurrentDomain_UnhandledException;
            TaskScheduler.UnobservedTaskException -= TaskScheduler_UnobservedTaskException;

            foreach (var subscription in _subscriptions)
            {
                // Null-conditional because the early _timer entry is null.
                subscription?.Dispose();
            }
        }
    }
}
