/*
 * Keeps catalogs from the LanroVel service in shared static state and runs the order-event
 * handlers that check beer and strong alcohol against them. UpdateDateFromServer refreshes, in
 * this order, the strong-alcohol dishes, the keg beer, the legal persons and then each person's
 * marking products. All of these go into ProductData and LegalPersonsList. The payment, bill and
 * cheque handlers run BeerHelper checks and turn any failure into an OperationCanceledException.
 * OrderHardAlcoClosed sends stamp data for a closed order, prints the returned QR code and falls
 * back to NotSendedCache on an exception. The refund and delete paths share one lock. Refunds and
 * closes are linked through the static sets RefundedOrder, SendedRefundedOrder and
 * HardAlcoSendedOrders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Xaml;
using System.Xml.Linq;
using Get.Front.SoldaFen.Models.DTOs;
using Get.Front.SoldaFen.Models.Helpers;
using Get.Front.SoldaFen.Models.HardAlco;
using Get.Front.SoldaFen.Models.WPF.Bottle;
using Get.Front.SoldaFen.Properties;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace Get.Front.SoldaFen.Models
{
    /// <summary>
    /// Every member is static, so the caches, flags and order id sets below are shared by every
    /// caller.
    /// </summary>
    public static class LanroVelHandler
    {
        public const string ExtDataKey = "LanroVel_Stamps";
        /// <summary>
        /// Order external-data key under which AddOrUpdateOrderStampInfo stores a JSON list of
        /// KegExternalDataObject entries.
        /// </summary>
        public const string ExtDataKeyForKegs = "LanroVel_KegsBeer";
        public const string ExtDataKeyForBottle = "LanroVel_BottleBeer";

        public static ICredentials Credentials = null;

        /// <summary>
        /// The instance itself never changes; the update methods replace or refill its lists, and
        /// PluginInformation reads their counts.
        /// </summary>
        public static readonly ProductData ProductData = new ProductData();

        /// <summary>
        /// Replaced as a whole by GetProductsFromLanroVel, and only when the server returns a
        /// non-empty dish list.
        /// </summary>
        public static List<Guid> LanroVelProductsUuid = new List<Guid>();

        /// <summary>
        /// Orders whose refund send threw; OrderHardAlcoClosed returns early for any id in this
        /// list.
        /// </summary>
        public static readonly List<Guid> RefundedOrder = new List<Guid>();
        /// <summary>
        /// Orders whose refund call finished without an exception, including those that had no
        /// stamps to return.
        /// </summary>
        public static readonly List<Guid> SendedRefundedOrder = new List<Guid>();
        /// <summary>
        /// True only while AddOrUpdateOrderStampInfo runs; its finally block resets it even when
        /// that method throws.
        /// </summary>
        public static bool IsChangedByPlugin;
        public static bool IsDeletingItem;

        /// <summary>
        /// Starts with one entry per marking token that carries only LanroVelToken, so the other
        /// fields keep their defaults until GetLegalPersonData replaces the entry.
        /// </summary>
        public static List<LegalPerson> LegalPersonsList = SoldaFenPlugin.LanroVelMarkingToken
            .Select(s => new LegalPerson { LanroVelToken = s }).ToList();

        /// <summary>
        /// Ids of orders whose close data was accepted by the server; a second close event for the
        /// same order stops early.
        /// </summary>
        private static readonly List<Guid> HardAlcoSendedOrders = new List<Guid>();


        /// <summary>
        /// Starts at DateTime.MinValue, so the first GetLegalPersonData pass always sees more than
        /// six hours elapsed.
        /// </summary>
        public static DateTime LastTimeUpdateCdnPlatform;

        /// <summary>
        /// Makes OrderHardAlcoDeleted and OrderHardAlcoRefund run one at a time, so the refund
        /// lists are not changed by two calls at once.
        /// </summary>
        private static object _refundOrderLocker = new object();

        private static readonly object _markingProductsLock = new object();

        /// <summary>
        /// Ignores its argument. Legal persons are refreshed before the bottle request, so the
        /// permissive flag put into each person's query is the current one.
        /// </summary>
        public static void UpdateDateFromServer(object state)
        {
            if (!SoldaFenPlugin.EgaisDisabled)
                GetProductsFromLanroVel();

            if (!SoldaFenPlugin.MarkingDisabled)
            {
                GetKegsBeerFromLanroVel();
                GetLegalPersonData();

                // The list is rebuilt from empty on every pass, so a person whose request fails
                // adds nothing until a later pass succeeds.
                ProductData.MarkingProducts.Clear();
                // One request per legal person runs in parallel, and each appends its own results
                // to the shared list.
                Parallel.ForEach(LegalPersonsList, GetBottleBeerFromLanroVel);
            }
        }

        /// <summary>
        /// Builds a new list from the persons refreshed in this pass plus the old entries for the
        /// rest, then registers or disposes the waiter. Example: with tokens A and B, if only A
        /// needs reloading, the result is [new A, old B].
        /// </summary>
        private static void GetLegalPersonData()
        {
            List<LegalPerson> newLegalPersonsList = new List<LegalPerson>();
            // Read once per pass, so a token updated first does not make the later tokens wait
            // another six hours.
            var isCdnPlatformActual = DateTime.Now - LastTimeUpdateCdnPlatform < TimeSpan.FromHours(6);
            foreach (Guid lanrovelToken in SoldaFenPlugin.LanroVelMarkingToken)
            {
                try
                {
                    LegalPerson legalPerson = GetCdnTokenFromLanroVel(lanrovelToken);
                    // The CDN host lookup is skipped only when two things hold: less than six hours
                    // have passed since the last successful update, and CompareLegalPerson reports
                    // no relevant change. After six hours, and so on the first pass after start,
                    // every person is loaded again.
                    if (isCdnPlatformActual &&
                        CompareLegalPerson(legalPerson) == false)
                        continue;

                    // Hosts ends up null when the CDN platform lookup returns null.
                    legalPerson.Hosts = SoldaFenPlugin.CrptApiClient.GetCdnPlatforms(legalPerson.CrptToken)
                        ?.Hosts;

                    // Dropping the old entry here keeps the person from appearing twice once the
                    // old list is appended to the new one below.
                    LegalPersonsList.RemoveAll(x => x.LanroVelToken.Equals(lanrovelToken));
                    newLegalPersonsList.Add(legalPerson);

                    // Set after each person that succeeds, so a single success in a pass starts
                    // the six-hour window again for all tokens on the next pass.
                    LastTimeUpdateCdnPlatform = DateTime.Now;
                }
                catch (Exception e)
                {
                    // A failing token is reported and the loop moves on; its old entry stays in
                    // LegalPersonsList and is carried over unchanged.
                    PluginContext.Operations.AddErrorMessage(
                        $"Не удалось получить доступ к ЦРПТ при помощи токена: {lanrovelToken}\nОшибка: {e.Message}", "LanroVel Plugin",
                        TimeSpan.FromSeconds(15));
                    PluginContext.Log.Error(
                        $"Не удалось получить доступ к ЦРПТ при помощи токена: {lanrovelToken}\nОшибка: {e.Message}");
                }
            }

            // When no person was refreshed, both the list and the waiter state are left as they
            // were.
            if (!newLegalPersonsList.Any())
                return;

            // Persons not refreshed in this pass are carried over from the old list. This then
            // empties the old list instance before the field is pointed at the new one.
            newLegalPersonsList.AddRange(LegalPersonsList);
            LegalPersonsList.Clear();
            LegalPersonsList = newLegalPersonsList;

            // The waiter is registered if any person has permissive mode on and is disposed
            // otherwise; this is only decided on passes that refreshed someone.
            if (LegalPersonsList.Any(x => x.IsPermissiveModeActive))
                SoldaFenPlugin.WaiterInstance.RegisterWaiterInstance();
            else
                SoldaFenPlugin.WaiterInstance.Dispose();
        }

        /// <summary>
        /// Returns true when the person must be reloaded. This happens for a token that is not in
        /// the list yet, or when new data switches permissive mode on with a non-empty CRPT token
        /// that differs from the stored one. Example: stored {permissive off, token X} and new
        /// {permissive on, token Y} gives true. New {permissive off} gives false, so switching the
        /// mode off alone does not force a reload.
        /// </summary>
        private static bool CompareLegalPerson(LegalPerson legalPerson)
        {
            LegalPerson findLegalPerson = LegalPersonsList.FirstOrDefault(x => x.LanroVelToken.Equals(legalPerson.LanroVelToken));
            if (findLegalPerson == null)
                return true;

            if (legalPerson.IsPermissiveModeActive &&
                findLegalPerson.IsPermissiveModeActive != legalPerson.IsPermissiveModeActive &&
                !Guid.Empty.Equals(legalPerson.CrptToken) && !findLegalPerson.CrptToken.Equals(legalPerson.CrptToken))
                return true;

            return false;
        }

        private static void GetKegsBeerFromLanroVel()
        {
            try
            {
                // The keg list is requested with the first marking token only. Blocking on Result
                // means a failed request throws an AggregateException, which the catch below
                // handles.
                ProductData.KegsBeer = SoldaFenPlugin.LanroVelApiClient.GetKegsBeer(
                    "dishes/beer/draft", HttpMethod.Get,
                    SoldaFenPlugin.LanroVelMarkingToken.FirstOrDefault().ToString()).Result;

                PluginContext.Log.Info($"Products received from the server: {ProductData.KegsBeer.Count()}");
            }
            catch (Exception ex)
            {
                // On failure KegsBeer keeps its previous value; the error is logged and then
                // checked for the offline pattern.
                PluginContext.Log.Info($"{ex}");
                CheckIsOfflineDox(ex);
            }
        }

        private static void GetBottleBeerFromLanroVel(LegalPerson legalPerson)
        {
            try
            {
                PluginContext.Log.Info($"Запрос маркированной продукции для токена [{legalPerson.LanroVelToken}]");

                // The query flag is the person's permissive mode as lowercase "true" or "false",
                // matching that person's own token.
                var markingProducts = SoldaFenPlugin.LanroVelApiClient.GetMarkingProducts(
                    "dishes?includeWithoutGtin=" + legalPerson.IsPermissiveModeActive.ToString().ToLower(),
                    HttpMethod.Get, legalPerson.LanroVelToken.ToString()).Result;
                // Runs from Parallel.ForEach, so the shared list is written under the lock.
                lock (_markingProductsLock)
                {
                    ProductData.MarkingProducts.AddRange(markingProducts);
                }

                // Logs the combined size of the shared list so far, not just this person's share.
                PluginContext.Log.Info($"Products received from the server: {ProductData.MarkingProducts.Count}");
            }
            catch (Exception ex)
            {
                PluginContext.Log.Info($"{ex}");
                CheckIsOfflineDox(ex);
            }
        }

        /// <summary>
        /// Walks down the InnerException chain and shows the offline message for the first level
        /// whose text contains one of the fixed phrases. The recursion stops at a null inner
        /// exception, so other errors are only logged by the callers.
        /// </summary>
        private static void CheckIsOfflineDox(Exception ex)
        {
            if (ex.Message.Contains("Невозможно соединиться с удаленным сервером") ||
                ex.Message.Contains("Невозможно разрешить удаленное имя") ||
                ex.Message.Contains("Сделана попытка выполнить операцию на сокете для недоступного хоста") ||
                ex.Message.Contains("Базовое соединение закрыто") ||
                ex.Message.Contains("Попытка установить соединение была безуспешной") ||
                ex.Message.Contains("Ошибка запроса LanroVel")) // LanroVel Сервис
            {
                PluginContext.Operations.AddErrorMessage(
                    $"Не удалось получить пиво с сервера. Плагин в оффлайн режиме: {ex.Message}", "LanroVel Plugin",
                    TimeSpan.FromSeconds(15));
            }
            else if (ex.InnerException != null)
            {
                CheckIsOfflineDox(ex.InnerException);
            }
        }

        /// <summary>
        /// GetProducts returns a success flag, a dish list and an error text. On failure without a
        /// view manager, only a 15-second message is shown and execution goes on. With a view
        /// manager the error text is thrown instead. This class only calls it without one.
        /// </summary>
        private static void GetProductsFromLanroVel(IViewManager vm = null)
        {
            (bool, List<LanroVelDishInfo>, string) dishInfo = SoldaFenPlugin.LanroVelApiClient.GetProducts();

            if (dishInfo.Item1 == false)
            {
                if (vm == null)
                    PluginContext.Operations.AddErrorMessage($"Крепкий алкоголь: {dishInfo.Item3}", "LanroVel Plugin",
                        TimeSpan.FromSeconds(15));
                else
                    throw new Exception(dishInfo.Item3);
            }

            // An empty list keeps the previous dishes and ids; a non-empty list replaces them even
            // after a reported failure.
            if (dishInfo.Item2.Any())
            {
                ProductData.LanroVelDishes = dishInfo.Item2;
                LanroVelProductsUuid = dishInfo.Item2.Select(x => x.Id).ToList();
            }
        }

        private static LegalPerson GetCdnTokenFromLanroVel(Guid apiKey)
        {
            // Blocking on Result turns a failed request into an AggregateException, which
            // GetLegalPersonData catches per token.
            var newLegalPerson = SoldaFenPlugin.LanroVelApiClient.GetLegalPerson(apiKey).Result;
            // The key used for the request is stored on the result, so lookups by LanroVelToken match
            // it.
            newLegalPerson.LanroVelToken = apiKey;

            return newLegalPerson;
        }

        /// <summary>
        /// Under the refund lock, sends a Delete validation for each strong-alcohol item the order
        /// still has. Errors are logged and not rethrown, so deleting the order is not blocked.
        /// </summary>
        internal static void OrderHardAlcoDeleted(IOrder order)
        {
            lock (_refundOrderLocker)
            {
                try
                {
                    // TryGetValue leaves alcoItems null when the order has no entry, and the next
                    // check returns early in that case.
                    HardAlcoHandling.GetActualAlcoProducts(order).TryGetValue(order.Id, out var alcoItems);
                    if (alcoItems == null || !alcoItems.Any())
                    {
                        return;
                    }

                    foreach (var alcoItem in alcoItems)
                    {
                        HardAlcoHandling.ValidateItem(order, alcoItem, HttpMethod.Delete);
                    }
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error(
                        $"При удалении заказа и отправки информации об удалении крепкого алкоголя произошла ошибки {ex}");
                }
            }
        }

        /// <summary>
        /// A failure puts the order back in RefundedOrder, so OrderHardAlcoClosed skips it and a
        /// later refund call tries again. A refund that went through is recorded in
        /// SendedRefundedOrder, so later calls stop at the first check.
        /// </summary>
        public static void OrderHardAlcoRefund(IOrder order)
        {
            lock (_refundOrderLocker)
            {
                // Tells the finally block whether the order may be marked as sent.
                var fail = false;
                try
                {
                    if (SendedRefundedOrder.Contains(order.Id))
                        return;

                    // Removed first and added back only on failure, so RefundedOrder holds each
                    // order at most once across repeated retries.
                    RefundedOrder.Remove(order.Id);

                    // Only orders that still have stamps are sent; an order without stamps is
                    // still recorded as sent.
                    if (HardAlcoHelper.GetActualStampsInfo(order).Count != 0)
                    {
                        // A false return only skips the notification; it raises no exception, so
                        // the order is still counted as sent.
                        if (SoldaFenPlugin.LanroVelApiClient.ReturnHardAlcoOrder(order.Id.ToString()))
                            PluginContext.Operations.AddNotificationMessage(
                                $"Возврат по заказу #{order.Number} был успешно отправлен",
                                "LanroVel", TimeSpan.FromSeconds(15));
                    }
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Info($"{ex}");
                    fail = true;
                    RefundedOrder.Add(order.Id);
                }
                finally
                {
                    if (!fail)
                        SendedRefundedOrder.Add(order.Id);
                }
            }
        }

        /// <summary>
        /// Returns the innermost message. Example: an AggregateException wrapping an exception with
        /// the message "Закрыть" yields "Закрыть", which lets ProcessorLanroVelBeerBottle match the
        /// text no matter how deeply it is wrapped.
        /// </summary>
        public static string GetErrorMessage(Exception exception)
        {
            if (exception.InnerException != null)
            {
                return GetErrorMessage(exception.InnerException);
            }

            return exception.Message;
        }

        /// <summary>
        /// Shows the scanning window for a bottle and sorts failures by their innermost message.
        /// The fixed "not processed" text is shown for 30 seconds and rethrown. Any text other than
        /// "Закрыть" is logged and rethrown. "Закрыть" means the window was closed: the item data
        /// is saved on the order and the item is returned so it can be scanned later from the menu.
        /// </summary>
        public static MarkingProductExternalDataObject ProcessorLanroVelBeerBottle(
            MarkingProductExternalDataObject itemMarkInfo, IOrder order, IOperationService os, bool isFromButton)
        {
            try
            {
                UiMark.ShowScanningWpf(itemMarkInfo);

                if (itemMarkInfo == null)
                {
                    throw new Exception("Только что добавленная позиция была не обработана. Удалите ее и добавьте заново");
                }

                return itemMarkInfo;
            }
            catch (Exception e)
            {
                var message = GetErrorMessage(e);

                if (message == "Только что добавленная позиция была не обработана. Удалите ее и добавьте заново")
                {
                    os.AddErrorMessage(message, "SoldaFen", TimeSpan.FromSeconds(30));
                    // A bare throw keeps the original exception and stack trace for the caller.
                    throw;
                }

                if (message != "Закрыть")
                {
                    PluginContext.Log.Error($"{e}");
                    throw;
                }

                // Stores the unscanned item on the order so the marking menu named in the message
                // below can finish it.
                BeerHelper.AddOrUpdateOrderMarkInfo(order, itemMarkInfo, os);

                PluginContext.Log.Error("Пользователь закрыл окно сканирования марки.");
                os.AddErrorMessage($"Необходимо отсканировать код маркировки для {itemMarkInfo?.ProductName} в меню \"LanroVel: Маркированные товары\"",
                    "LanroVel", TimeSpan.FromSeconds(15));
                return itemMarkInfo;
            }
        }

        /// <summary>
        /// Does a read-modify-write on the keg JSON: reads the stored list, deletes the key, adds
        /// an entry for this item if it has none, and writes the list back. Nothing happens unless
        /// kegsBeer is given. The order is fetched again by id after each external-data change, so
        /// later calls work on its current state.
        /// </summary>
        public static void AddOrUpdateOrderStampInfo(IOrder order, IOrderProductItem beer, IOperationService operationService,
            KegsBeer kegsBeer = null)
        {
            try
            {
                IsChangedByPlugin = true;

                List<KegExternalDataObject> kegValidateInfo = new List<KegExternalDataObject>();
                PluginContext.Log.Info($"Сoхранение extData для заказа {order.Number}");

                string extKegDataSerialized = operationService.TryGetOrderExternalDataByKey(order, ExtDataKeyForKegs);

                if (kegsBeer != null)
                {
                    if (extKegDataSerialized != null)
                    {
                        order = operationService.GetOrderById(order.Id);
                        kegValidateInfo = JsonConvert.DeserializeObject<List<KegExternalDataObject>>(extKegDataSerialized);
                        // Null entries in the stored JSON are dropped before the list is merged
                        // and written back.
                        if (kegValidateInfo.Any(x => x == null))
                        {
                            kegValidateInfo = kegValidateInfo.Where(x => x != null).ToList();
                        }
                        // The old value is deleted before TryAddOrderExternalData writes the
                        // merged list under the same key.
                        operationService.DeleteOrderExternalData(ExtDataKeyForKegs, order, Credentials);
                    }

                    order = operationService.GetOrderById(order.Id);

                    // At most one entry per order item id; an existing entry is kept unchanged
                    // even if the item amount has since changed.
                    if (kegValidateInfo
                            .FirstOrDefault(x => x.OrderItemId == beer.Id) == null)
                    {
                        var beerName = PluginContext.Operations.TryGetProductById(kegsBeer.Dish.Id)?.Name;

                        // Volume is the dish volume times the amount, rounded to 3 places away
                        // from zero. Example: 0.5 × 3 gives 1.5, and 0.3333 × 2 = 0.6666 gives
                        // 0.667. A null or zero dish volume gives 0. Taps is set only when the
                        // dish has exactly one tap, otherwise null.
                        KegExternalDataObject itemToAdd = new KegExternalDataObject
                        {
                            OrderItemId = beer.Id,
                            Dish = kegsBeer.Dish,
                            Taps = kegsBeer.Taps.Count == 1 ? kegsBeer.Taps[0] : null,
                            Volume = kegsBeer.Dish.Volume > 0M ? Math.Round(kegsBeer.Dish.Volume.Value * beer.Amount, 3,
                                MidpointRounding.AwayFromZero) : 0M,
                            Count = beer.Amount,
                            FirstVolume = kegsBeer.Dish.Volume > 0M ? kegsBeer.Dish.Volume.Value : 0M,
                            ProductName = beerName
                        };
                        kegValidateInfo.Add(itemToAdd);
                    }

                    order = operationService.GetOrderById(order.Id);

                    LanroVelHelper.TryAddOrderExternalData(ExtDataKeyForKegs, JsonConvert.SerializeObject(kegValidateInfo), false,
                        order, operationService);
                }
            }
            finally
            {
                IsChangedByPlugin = false;
            }
        }

        /// <summary>
        /// Puts a space before every group after the first maxSymbols characters. Example:
        /// ("ABCDE", 2) gives "AB CD E", with no trailing space; an empty string gives an empty
        /// string.
        /// </summary>
        private static string SplitStr(string str, int maxSymbols)
        {
            StringBuilder sb = new StringBuilder();
            var counter = 0;
            foreach (char symb in str)
            {
                if (counter == maxSymbols)
                {
                    sb.Append(" ");
                    counter = 0;
                }
                sb.Append(symb);
                counter++;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Prints a centered QR code of the URL, the URL as text and the upper-cased signature in
        /// pairs of characters. It does nothing when the URL is empty. Errors are logged and not
        /// rethrown, so a print failure does not stop OrderHardAlcoClosed from recording the order
        /// as sent.
        /// </summary>
        private static void PrintEgaisQr(CacheResponse response)
        {
            if (String.IsNullOrEmpty(response.Url))
                return;

            try
            {
                var printer = PluginContext.Operations.TryGetReceiptChequePrinter(false);

                XElement doc = new XElement("doc");

                XElement qr = new XElement("center",
                    new XElement("qrcode", new XAttribute("size", "medium"), new XAttribute("correction", "medium"), response.Url ?? ""));

                XElement url = new XElement("center", response.Url);

                XElement sign = new XElement("center", SplitStr(response.Sign.ToUpper(), 2));

                doc.Add(qr, url, sign);

                if (printer != null)
                {
                    PluginContext.Log.Info("Печать QR-кода для крепкого алкоголя в чек");
                    PluginContext.Operations.Print(printer, doc, false);
                }
                else
                {
                    PluginContext.Log.Warn("НЕ УДАЛОСЬ ПОЛУЧИТЬ ПРИНТЕР КВИТАНЦИЙ");
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.Message, e);
            }
        }

        /// <summary>
        /// Runs only for the order being edited and never for delivery orders. It checks kegs, then
        /// bottles, then renames items. Any error is rethrown as an OperationCanceledException with
        /// the original message only; the original type and stack trace are lost.
        /// </summary>
        public static void NavigatingToPaymentScreen((IOrder, IPointOfSale, IOperationService, IViewManager,
            INavigatingToPaymentScreenOperationContext) obj)
        {
            try
            {
                if (obj.Item1 is IDeliveryOrder)
                    return;

                if (SoldaFenPlugin.CurrentEditedOrderId != obj.Item1.Id)
                    return;

                PluginContext.Log.Info($"Переход на экран оплаты для заказа {obj.Item1.Number}");

                BeerHelper.CheckKegsInOrder((obj.Item1, obj.Item3, obj.Item4));
                BeerHelper.CheckBottlesInOrder((obj.Item1, obj.Item3, obj.Item4));
                BeerHelper.ChangeNameOfOrderItems(obj.Item1, obj.Item3);
            }
            catch (Exception e)
            {
                PluginContext.Log.Error($"{e}");
                e = new OperationCanceledException(e.Message);
                throw e;
            }
        }

        /// <summary>
        /// Menu loop that edits the tracked product categories. Each change is applied both to this
        /// terminal's cached data and to SoldaFenPlugin.BeerCategory, and saved at once. The loop
        /// ends when the main chooser returns -1.
        /// </summary>
        public static void BeerCategory((IViewManager, IReceiptPrinter) obj)
        {
            int index = -1;

            ITerminal terminal = PluginContext.Operations.GetHostTerminal();
            // Without cached data for this terminal, a new record with the terminal's id is
            // created and saved on the first change.
            var currentTerminal = SoldaFenPlugin.NotSendedCache.GetTerminalDataById(terminal.Id);
            if (currentTerminal == null)
            {
                currentTerminal = new TerminalData();
                currentTerminal.TerminalId = terminal.Id;
            }

            PluginContext.Log.Info("Нажата кнопка \"LanroVel: Категории маркированных товаров\"");
            if (SoldaFenPlugin.ProductCategories.Any())
            {
                var result = -1;
                do
                {
                    // Recomputed on every pass through the loop from the plugin-wide list, so
                    // additions and removals show up in the next popup.
                    var actualCategory = SoldaFenPlugin.ProductCategories.Where(x => SoldaFenPlugin.BeerCategory.Contains(x.Id)).ToList();
                    var unActualCategories = SoldaFenPlugin.ProductCategories.Where(x => !actualCategory.Contains(x)).ToList();

                    result = obj.Item1.ShowChooserPopup($"Отслеживаемые категории:\n{string.Join("\n", actualCategory.Select(s => s.Name))}",
                        new[] { "Добавить", "Удалить", "Сбросить" }, -1, (ButtonWidth)2);

                    switch (result)
                    {
                        case 0:
                            // The previous selection index is passed as the initial choice. The
                            // returned index points into unActualCategories in the same order as
                            // the names shown.
                            index = obj.Item1.ShowChooserPopup("Выберите категорию для добавления.",
                                unActualCategories.Select(s => s.Name).ToArray(), index, (ButtonWidth)2);

                            if (index != -1)
                            {
                                var currentCategory = unActualCategories.ElementAt(index);
                                currentTerminal.BeerCategory.Add(currentCategory.Id);
                                SoldaFenPlugin.BeerCategory.Add(currentCategory.Id);
                                actualCategory.Add(currentCategory);
                                PluginContext.Log.Info($"Добавлена категория \"{currentCategory.Name}\"");
                                // The saved record returned by the cache replaces the local copy,
                                // so later edits build on what was stored.
                                currentTerminal = SoldaFenPlugin.NotSendedCache.AddOrUpdateTerminalsData(currentTerminal);
                            }
                            break;

                        case 1:
                            index = obj.Item1.ShowChooserPopup("Выберите категорию для удаления.",
                                actualCategory.Select(s => s.Name).ToArray(), -1, (ButtonWidth)2);

                            if (index != -1)
                            {
                                var currentCategory = actualCategory.ElementAt(index);
                                PluginContext.Log.Info(
                                    $"Удалена категория \"{actualCategory.ElementAt(index).Name}\"");
                                currentTerminal.BeerCategory.Remove(currentCategory.Id);
                                SoldaFenPlugin.BeerCategory.Remove(currentCategory.Id);
                                actualCategory.Remove(currentCategory);
                                currentTerminal = SoldaFenPlugin.NotSendedCache.AddOrUpdateTerminalsData(currentTerminal);
                            }
                            break;
                        case 2:
                            // Reset replaces the lists with new empty ones instead of removing
                            // items one by one.
                            currentTerminal.BeerCategory = new List<Guid>();
                            SoldaFenPlugin.BeerCategory = new List<Guid>();
                            actualCategory = new List<IProductCategory>();
                            currentTerminal = SoldaFenPlugin.NotSendedCache.AddOrUpdateTerminalsData(currentTerminal);
                            PluginContext.Log.Info("Список категорий был успешно очищен.");
                            obj.Item1.ShowOkPopup("LanroVel: Категория маркированных товаров", "Список категорий был успешно очищен.");
                            break;
                        default:
                            break;
                    }
                    PluginContext.Log.Info($"Категории для маркированного товара {JsonConvert.SerializeObject(actualCategory.Select(x => x.Name))}");
                } while (result != -1);

                return;
            }

            // Reached only when no product categories exist at all.
            obj.Item1.ShowOkPopup("LanroVel: Категории маркированных товаров", "Категории продуктов отсутствую в iikoBackOffice.");
        }

        /// <summary>
        /// Unlike the payment-screen handler, this one does not check for the order being edited
        /// and uses CheckBottlesForBill. With no view manager (Item4 null), the error text is also
        /// sent as an external warning before the OperationCanceledException is thrown.
        /// </summary>
        public static void BeforeOrderBill((IOrder, IUser, IOperationService, IViewManager) obj)
        {
            try
            {
                if (obj.Item1 is IDeliveryOrder)
                    return;

                PluginContext.Log.Info($"Изменение статуса заказа {obj.Item1.Number} на Bill");

                BeerHelper.CheckKegsInOrder((obj.Item1, obj.Item3, obj.Item4));
                BeerHelper.CheckBottlesForBill((obj.Item1, obj.Item3, obj.Item4));
                BeerHelper.ChangeNameOfOrderItems(obj.Item1, obj.Item3);
            }
            catch (Exception e)
            {
                if (obj.Item4 == null)
                {
                    ExternalOperations.SendExternalMessage(e.Message, ExternalOperations.MessageType.warn);
                }

                e = new OperationCanceledException(e.Message);
                throw e;
            }
        }

        /// <summary>
        /// Same flow as BeforeOrderBill but with CheckBottlesInOrder; the external warning is sent
        /// when the view manager (Item3) is null.
        /// </summary>
        public static void BeforeDoCheque((IOrder, IOperationService, IViewManager) tuple)
        {
            try
            {
                if (tuple.Item1 is IDeliveryOrder)
                    return;

                PluginContext.Log.Info($"Печать чека по заказу {tuple.Item1.Number}");

                BeerHelper.CheckKegsInOrder((tuple.Item1, tuple.Item2, tuple.Item3));
                BeerHelper.CheckBottlesInOrder((tuple.Item1, tuple.Item2, tuple.Item3));
                BeerHelper.ChangeNameOfOrderItems(tuple.Item1, tuple.Item2);
            }
            catch (Exception e)
            {
                if (tuple.Item3 == null)
                {
                    ExternalOperations.SendExternalMessage(e.Message, ExternalOperations.MessageType.warn);
                }

                e = new OperationCanceledException(e.Message);
                throw e;
            }
        }

        /// <summary>
        /// Sends stamp data once per closed order. It skips delivery orders, orders that no longer
        /// exist, orders waiting for a refund retry, orders already sent and orders without a
        /// fiscal cheque number.
        /// </summary>
        public static void OrderHardAlcoClosed(IOrder order)
        {
            if (order is IDeliveryOrder)
                return;

            if (order == null)
                return;

            if (PluginContext.Operations.TryGetOrderById(order.Id) == null)
                return;

            if (RefundedOrder.Contains(order.Id))
                return;

            if (HardAlcoSendedOrders.Contains(order.Id))
                return;

            if (String.IsNullOrEmpty(order.FiscalChequeNumber.ToString()))
            {
                PluginContext.Log.Info($"Не найден номер фискального чека для заказа {order.Id}.");
                return;
            }

            if (SoldaFenPlugin.ProcessedOrderId.Contains(order.Id))
                SoldaFenPlugin.ProcessedOrderId.Remove(order.Id);

            LanroVelClosedOrderInfo closedOrderInfo = null;

            try
            {
                // The order is fetched again so the stamps are read from its current state.
                order = PluginContext.Operations.TryGetOrderById(order.Id);

                var actualStampsInfo = HardAlcoHelper.GetActualStampsInfo(order);

                if (order != null && actualStampsInfo.Count != 0)
                {
                    closedOrderInfo = new LanroVelClosedOrderInfo(order, actualStampsInfo, order.IsBanquetOrder);

                    var response = SoldaFenPlugin.LanroVelApiClient.CloseHardAlcoOrder(
                        closedOrderInfo, order.Id.ToString());

                    // The body is parsed before the flag is checked because both paths use it:
                    // Message on failure, and Url and Sign for printing.
                    var responseInfo = JsonConvert.DeserializeObject<CacheResponse>(response.Item2);

                    // A rejected response is shown and logged but neither cached nor recorded, so
                    // a later close event for this order sends it again.
                    if (response.Item1 == false)
                    {
                        PluginContext.Operations.AddErrorMessage($"Информация по заказу: {order.Number} не была отправлена. Причина {responseInfo.Message}",
                            "LanroVel Plugin", TimeSpan.FromSeconds(20));
                        PluginContext.Log.Warn($"Информация по заказу: {order.Number} не была отправлена. Причина {responseInfo.Message}");
                        return;
                    }

                    PrintEgaisQr(responseInfo);

                    HardAlcoSendedOrders.Add(order.Id);
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error($"{e}");
                // After an exception, the order goes to the unsent cache; closedOrderInfo is still
                // null if the failure came before it was built.
                SoldaFenPlugin.NotSendedCache.AddOrder(order.Id, closedOrderInfo);
            }
            finally
            {
                // The cached items for the order are removed on every path past the guards,
                // including the early return after a rejected response.
                if (HardAlcoHandling._orderItems.ContainsKey(order.Id))
                {
                    HardAlcoHandling._orderItems.Remove(order.Id);
                }
            }
        }

        /// <summary>
        /// Shows the settings and catalog counts in one popup. Permissive mode is shown as on when
        /// any legal person has it on.
        /// </summary>
        public static void PluginInformation((IViewManager, IReceiptPrinter) obj)
        {
            obj.Item1.ShowOkPopup("Информация о плагине LanroVel:",
                $"Версия плагина: {Assembly.GetExecutingAssembly().GetName().Version}" +
                $"\nВерсия iikoFront: {PluginContext.Integration.GetApplicationVersion()}" +
                $"\nТокен маркировки: {Settings.Default.LanroVelToken}" +
                $"\nТокен ЕГАИС: {Settings.Default.LanroVelHardAlcoToken}" +
                $"\nРазрешительный режим: {(LegalPersonsList.Any(x => x.IsPermissiveModeActive) ? "Включен" : "Выключен")}" +
                $"\nHardMode Маркировка: {(Settings.Default.IsHardModeBeer ? "Включен" : "Выключен")}" +
                $"\nHardMode ЕГАИС: {(Settings.Default.IsHardModeHardAlco ? "Включен" : "Выключен")}" +
                $"\n" +
                $"Кол-во маркированной продукции: {ProductData.MarkingProducts.Count()}\n" +
                $"Кол-во разливной продукции: {ProductData.KegsBeer.Count()}\n" +
                $"Кол-во ЕГАИС продукции: {ProductData.LanroVelDishes.Count()}\n" +
                $"Текущая дата: {DateTime.Now}");
        }
    }
}
