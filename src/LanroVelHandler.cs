/*
 * Periodically refreshes the plugin's cached server data: strong-alcohol dishes, remote
 * configuration sections, draft-beer kegs, per-token legal-person settings and marked bottle
 * products, all kept in shared static fields. InitializeTimer runs one refresh synchronously, then
 * arms a one-shot timer. Each timer callback runs UpdateDateFromServer and reschedules itself with
 * random jitter, so runs never overlap. Within a refresh, configuration and legal-person data are
 * updated before the waiter toggle and the parallel per-token product fetch, which read them.
 * Network failures are logged, and connection-type errors also raise an on-screen offline notice.
 */
using Resto.Front.Api;
using Resto.Front.Api.UI;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Get.Front.SoldaFen.ApiClients.CrptApiClient.DTOs;
using Get.Front.SoldaFen.ApiClients.LanroVelApiClient.DTOs;
using Get.Front.SoldaFen.ApiClients.Helpers.Enums;
using Get.Front.SoldaFen.Services.InternalServices.Helpers;
using Get.Front.SoldaFen.Services.IikoServices.Enums;
using Get.Front.SoldaFen.Services.IikoServices.Models;
using Newtonsoft.Json;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Get.Front.SoldaFen.UI;
using Get.Front.SoldaFen.UI.Bottle;
using Get.Front.SoldaFen.Services.InternalServices.Models.Enums;

namespace Get.Front.SoldaFen
{
    public class LanroVelHandler
    {
        /// <summary>
        /// Ids of the last non-empty dish list from GetProductsFromLanroVel; the whole list is
        /// replaced, never edited in place.
        /// </summary>
        public static List<Guid> LanroVelProductsUuid = new List<Guid>();

        public static readonly ProductData ProductData = new ProductData();

        public static readonly List<Guid> SendedRefundedOrder = new List<Guid>();

        private static readonly List<Guid> BeerSendedOrders = new List<Guid>();
        private static readonly List<Guid> HardAlcoSendedOrders = new List<Guid>();

        private static Guid _processedClosedOrderBeerId = Guid.Empty;
        private static Guid _processedClosedOrderHardId = Guid.Empty;

        /// <summary>
        /// Starts with one entry per marking token holding only the token. GetLegalPersonData later
        /// replaces the entries it refreshes.
        /// </summary>
        public static List<LegalPerson> LegalPersonsList = SoldaFenPlugin.LanroVelMarkingToken.Select(s => new LegalPerson { LanroVelToken = s }).ToList();

        public static ICredentials Credentials;
        public static bool IsChangedByPlugin;
        public static bool IsDeletingItem;

        public static DateTime LastTimeUpdateCdnPlatform;

        /// <summary>
        /// Guards ProductData.MarkingProducts while GetBottleBeerFromLanroVel appends to it from
        /// several Parallel.ForEach threads.
        /// </summary>
        private static readonly object _markingProductsLock = new object();

        /// <summary>
        /// The EGAIS and marking branches are independent; either one or both may be skipped by
        /// their disable flags. MarkingProducts is cleared just before the parallel fill, so it
        /// holds only this pass's results, gathered from every legal person.
        /// </summary>
        public static void UpdateDateFromServer(object state)
        {
            if (!SoldaFenPlugin.EgaisDisabled)
            {
                GetProductsFromLanroVel();
            }

            if (!SoldaFenPlugin.MarkingDisabled)
            {
                GetMarkingCodesVerification(SoldaFenPlugin.PluginConfigurations);
                GetKegsBeerFromLanroVel();
                GetLegalPersonData();
                // Must follow GetLegalPersonData, since it reads the refreshed permissive-mode
                // flags.
                ToggleWaiterInstance();
                ProductData.MarkingProducts.Clear();
                Parallel.ForEach(LegalPersonsList, GetBottleBeerFromLanroVel);
            }

            SoldaFenPlugin.ProductDataLogInstance.Log(ProductData, LogStatus.Info);
        }

        /// <summary>
        /// Throws when CheckPeriodInSec is not an integer, before any data is fetched. The timer is
        /// created with both due time and period infinite, so it stays idle until ScheduleNextRun
        /// arms it. The parsed period is passed as the timer state but is not read back by the
        /// callback.
        /// </summary>
        public static void InitializeTimer()
        {
            if (!int.TryParse(Properties.Settings.Default.CheckPeriodInSec, out int period))
            {
                PluginContext.Log.Info("[SoldaFen] Не удалось создать таймер для получения продуктов. Проверьте значение поля \"CheckPeriodInSec\" в конфигурации");
                throw new Exception($"Check the config \"CheckPeriodInSec\" field");
            }
            PluginContext.Log.Info("[SoldaFen] Инициализация получения продуктов с сервера по таймеру...");
            UpdateDateFromServer(null);
            SoldaFenPlugin._timer = new Timer(TimerCallback, period, Timeout.Infinite, Timeout.Infinite);
            ScheduleNextRun(period);
        }

        private static readonly Random _random = new Random();
        private static readonly object _timerLock = new object();

        /// <summary>
        /// Adds a jitter of -150 to 150 seconds inclusive, because the upper bound of Random.Next
        /// is exclusive, then clamps the result to 30–3600 seconds. For a base of 600, the next run
        /// lands between 450 and 750 seconds; for a base of 100 with a jitter of -100, it gives 0,
        /// which is raised to 30. The timer fires once, with no period, so each run must call this
        /// again.
        /// </summary>
        private static void ScheduleNextRun(int basePeriodSec)
        {
            int jitterSec = _random.Next(-150, 151);
            int nextPeriodSec = basePeriodSec + jitterSec;
            // Защита: нижняя граница 30 сек, верхняя — весь час
            nextPeriodSec = Math.Max(30, Math.Min(3600, nextPeriodSec));

            PluginContext.Log.Info($"[SoldaFen] Следующий опрос через {nextPeriodSec} секунд.");

            int nextPeriodMs = nextPeriodSec * 1000;
            // Shares the lock with any other access to the timer reference, and does nothing if
            // the timer has been set to null.
            lock (_timerLock)
            {
                var timer = SoldaFenPlugin._timer;
                if (timer == null)
                    return;
                timer.Change(nextPeriodMs, Timeout.Infinite);
            }
        }
        private static void TimerCallback(object state)
        {
            try
            {
                UpdateDateFromServer(state);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[SoldaFen] Ошибка при обновлении данных с сервера: {ex}");
            }
            finally
            {
                // Rescheduling sits in finally, so a failed refresh still leads to another
                // attempt. If the setting no longer parses, no further run is scheduled.
                if (int.TryParse(Properties.Settings.Default.CheckPeriodInSec, out int basePeriodSec))
                    ScheduleNextRun(basePeriodSec);
            }
        }

        /// <summary>
        /// For each mapping, downloads a JSON file by name and writes it into the
        /// PluginConfigurations property whose name the mapping gives, deserialized to that
        /// property's own type. An unsuccessful download, an unknown property name or a null result
        /// leaves the property unchanged without logging. Exceptions are logged per file, and the
        /// loop moves on to the next mapping.
        /// </summary>
        private static void GetMarkingCodesVerification(PluginConfigurations config)
        {
            foreach (var mapping in config.ConfigMappings)
            {
                try
                {
                    var (config_success, jsonContent) = SoldaFenPlugin.LanroVelApiClientInstance.GetPluginConfigurations(mapping.FileName);
                    if (!config_success)
                        continue;

                    // Динамически находим свойство по имени.
                    PropertyInfo propInfo = typeof(PluginConfigurations).GetProperty(mapping.PropertyName);
                    if (propInfo == null)
                        continue;

                    // Получаем тип свойства.
                    Type propType = propInfo.PropertyType;
                    // Десериализуем JSON в нужный тип.
                    object deserializedObj = JsonConvert.DeserializeObject(jsonContent, propType);
                    if (deserializedObj != null)
                    {
                        // Устанавливаем значение свойства в объекте конфигурации.
                        propInfo.SetValue(config, deserializedObj);
                    }
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error($"Файл {mapping.FileName} не удалось загрузить. Данные параметры будут сконфигурированы по умолчанию.");
                    PluginHelper.LogInnerExceptions(ex);
                }
            }
        }


        // Вызов API для каждого токена
        private static void GetLegalPersonData()
        {
            // Refreshed entries are collected here and appended only after the loop. This keeps
            // CompareLegalPerson comparing against the entries from before this pass.
            var updatedList = new List<LegalPerson>();
            foreach (Guid lanrovelToken in SoldaFenPlugin.LanroVelMarkingToken)
            {
                try
                {
                    var legalPerson = GetCdnTokenFromLanroVel(lanrovelToken);
                    
                    // An entry is replaced when six hours have passed since
                    // LastTimeUpdateCdnPlatform, or when the stored entry is missing or differs.
                    if (DateTime.Now - LastTimeUpdateCdnPlatform > TimeSpan.FromHours(6) || CompareLegalPerson(legalPerson))
                    {
                        // CDN hosts are fetched only in token mode. LastTimeUpdateCdnPlatform is
                        // one value shared by all tokens, so once one token resets it, the
                        // six-hour condition is false for the remaining tokens in this pass.
                        if (legalPerson.PermissiveMode.Equals(PermissiveModeType.TOKEN))
                        {
                            legalPerson.Hosts = SoldaFenPlugin.CrptApiClientInstance.GetCdnPlatforms(legalPerson.CrptToken)?.Hosts;
                            LastTimeUpdateCdnPlatform = DateTime.Now;
                        }

                        LegalPersonsList.RemoveAll(x => x.LanroVelToken.Equals(lanrovelToken));
                        updatedList.Add(legalPerson);
                    }
                    
                    if (legalPerson.IsPermissiveModeActive || legalPerson.IsPermissiveModeForKegActive)
                    {
                        if (legalPerson.PermissiveMode.Equals(PermissiveModeType.TOKEN))
                        {
                            PluginContext.Operations.AddWarningMessage("С 1 июля 2026 года для продажи товаров по разрешительному режиму необходимо установить и использовать ТС ПИоТ. Текущая настройка работает через токен, рекомендуем перейти на режим работы через ТС ПИоТ.", "LanroVelPlugin");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failing token keeps its previous list entry and does not stop the other
                    // tokens from being processed.
                    PluginContext.Operations.AddErrorMessage(
                        $"Не удалось получить доступ к ЦРПТ при помощи токена: {lanrovelToken}\nОшибка: {ex.Message}", "LanroVel Plugin", TimeSpan.FromSeconds(15));
                    PluginContext.Log.Error($"Не удалось получить доступ к ЦРПТ при помощи токена: {lanrovelToken}\nОшибка: {ex.Message}");
                }
            }

            if (!updatedList.Any())
                return;
            
            // Entries not refreshed in this pass stay.
            LegalPersonsList.AddRange(updatedList);
        }

        /// <summary>
        /// Returns true when the token has no stored entry yet, or when HasChangedSince reports a
        /// difference from the stored one.
        /// </summary>
        private static bool CompareLegalPerson(LegalPerson legalPerson)
        {
            LegalPerson storedLegalPerson = LegalPersonsList.FirstOrDefault(x => x.LanroVelToken.Equals(legalPerson.LanroVelToken));

            return storedLegalPerson==null || legalPerson.HasChangedSince(storedLegalPerson);
        }

        /// <summary>
        /// Only IsPermissiveModeActive is checked; the keg flag has no effect on this toggle.
        /// </summary>
        private static void ToggleWaiterInstance()
        {
            if (LegalPersonsList.Any(x => x.IsPermissiveModeActive))
                SoldaFenPlugin.WaiterInstance.RegisterWaiterInstance();
            else SoldaFenPlugin.WaiterInstance.Dispose();
        }

        /// <summary>
        /// Blocks on the async call. The token is stamped onto the result because list entries are
        /// matched by LanroVelToken.
        /// </summary>
        private static LegalPerson GetCdnTokenFromLanroVel(Guid apiKey)
        {
            var legalPerson = SoldaFenPlugin.LanroVelApiClientInstance.GetLegalPerson(apiKey).Result;

            legalPerson.LanroVelToken = apiKey;

            return legalPerson;
        }

        /// <summary>
        /// Uses only the first marking token. On failure, ProductData.KegsBeer keeps its previous
        /// value.
        /// </summary>
        private static void GetKegsBeerFromLanroVel()
        {
            try
            {
                ProductData.KegsBeer = SoldaFenPlugin.LanroVelApiClientInstance
                    .GetKegsBeer("dishes/beer/draft", HttpMethod.Get, SoldaFenPlugin.LanroVelMarkingToken.FirstOrDefault().ToString()).Result;
                PluginContext.Log.Info($"Получено {ProductData.KegsBeer.Count} разливных продуктов с сервера");
            }
            catch (Exception ex)
            {
                PluginContext.Log.Info($"{ex}");
                CheckIsOfflineDox(ex);
            }
        }

        /// <summary>
        /// Runs concurrently for each legal person. The logged count is the running total in the
        /// shared list at that moment, not this token's own count.
        /// </summary>
        private static void GetBottleBeerFromLanroVel(LegalPerson legalPerson)
        {
            try
            {
                PluginContext.Log.Info($"Запрос маркированной продукции для токена [{legalPerson.LanroVelToken}]");
                var markingProducts = SoldaFenPlugin.LanroVelApiClientInstance
                   .GetMarkingProducts("dishes?includeWithoutGtin=true", HttpMethod.Get, legalPerson.LanroVelToken.ToString()).Result;
                int count;
                lock (_markingProductsLock)
                {
                    ProductData.MarkingProducts.AddRange(markingProducts);
                    count = ProductData.MarkingProducts.Count;
                }
                PluginContext.Log.Info($"Получено {count} маркированных продуктов с сервера");
            }
            catch (Exception ex)
            {
                PluginContext.Log.Info($"{ex}");
                CheckIsOfflineDox(ex);
            }
        }

        /// <summary>
        /// Matches the exception message against known connection-failure fragments. When nothing
        /// matches, it recurses into InnerException, so a wrapped network error is still reported
        /// once.
        /// </summary>
        private static void CheckIsOfflineDox(Exception ex)
        {
            if (ex.Message.Contains("Невозможно соединиться с удаленным сервером") ||
                ex.Message.Contains("Невозможно разрешить удаленное имя") ||
                ex.Message.Contains("Сделана попытка выполнить операцию на сокете для недоступного хоста") ||
                ex.Message.Contains("Базовое соединение закрыто") ||
                ex.Message.Contains("Попытка установить соединение была безуспешной") ||
                ex.Message.Contains("Ошибка запроса LanroVel"))
                PluginContext.Operations.AddErrorMessage("Не удалось получить пиво с сервера. Плагин в оффлайн режиме: " + ex.Message,
                    "LanroVel Plugin", TimeSpan.FromSeconds(15));
            else if (ex.InnerException != null)
                CheckIsOfflineDox(ex.InnerException);
        }

        /// <summary>
        /// With no view manager, as when called from UpdateDateFromServer, a failure shows an
        /// on-screen message and execution continues; with one, it throws. An empty product list
        /// leaves the previous dishes and ids in place.
        /// </summary>
        private static void GetProductsFromLanroVel(IViewManager vm = null)
        {
            var (success, productsFromServer, error) = SoldaFenPlugin.LanroVelApiClientInstance
                .GetProducts();

            if (success == false)
            {
                if (vm == null)
                    PluginContext.Operations.AddErrorMessage($"Крепкий алкоголь: {error}", "LanroVel Plugin",
                        TimeSpan.FromSeconds(15));
                else
                    throw new Exception(error);
            }

            if (productsFromServer.Any())
            {
                ProductData.LanroVelDishes = productsFromServer;
                LanroVelProductsUuid = productsFromServer.Select(x => x.Id).ToList();
            }
        }
    }
}
