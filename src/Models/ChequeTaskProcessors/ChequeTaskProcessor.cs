/*
 * Rewrites the sales of a cheque before it is printed, so that each unit of a draft or bottled
 * product becomes its own sale line carrying data from the order's external records.
 * BeforeDoCheckAction reads two JSON lists stored on the order, "LanroVel_KegsBeer" and
 * "LanroVel_BottleBeer", and drops null entries from them. ProcessSales then splits multi-unit
 * records and builds one new sale per unit, and ValidateSalesSum pushes any rounding difference
 * onto one marked sale. Records are consumed through their shared Processing flag, so each one
 * fills only one new sale. Every other cheque-device hook in the class has an empty body.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Get.Front.SoldaFen.Models.DTOs;
using Get.Front.SoldaFen.Models.Helpers;
using Newtonsoft.Json;
using PostSharp.Patterns.Diagnostics;
using Resto.Front.Api;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Devices;
using Resto.Front.Api.UI;
using Sentry.Protocol;
using static System.String;

namespace Get.Front.SoldaFen.Models.ChequeTaskProcessors
{
    /// <summary>
    /// Процессор для обработки чека
    /// </summary>
    public class ChequeTaskProcessor : IChequeTaskProcessor
    {
        /// <summary>
        /// Item category given to a new sale when the sale it replaces has none.
        /// </summary>
        private const string ItemCategory = "31";

        /// <summary>
        /// Конструктор процессора
        /// </summary>
        public ChequeTaskProcessor()
        {
        }

        /// <summary>
        /// IsPrimary
        /// </summary>
        public bool IsPrimary => true;

        /// <summary>
        /// AfterDoCheckAction
        /// </summary>
        /// <param name="chequeTask"><see cref="ChequeTask"/></param>
        /// <param name="result"><see cref="PostResult"/></param>
        /// <param name="device"><see cref="ICashRegisterInfo"/></param>
        /// <param name="viewManager"><see cref="IViewManager"/></param>
        public void AfterDoCheckAction(ChequeTask chequeTask, PostResult result, ICashRegisterInfo device, IViewManager viewManager)
        {
        }

        /// <summary>
        /// AfterPayIn
        /// </summary>
        /// <param name="device"><see cref="ICashRegisterInfo"/></param>
        /// <param name="sum">Сумма</param>
        /// <param name="result"><see cref="PostResult"/></param>
        /// <param name="viewManager"><see cref="IViewManager"/></param>
        public void AfterPayIn(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager)
        {
        }

        /// <summary>
        /// AfterPayOut
        /// </summary>
        /// <param name="device"><see cref="ICashRegisterInfo"/></param>
        /// <param name="sum">Сумма</param>
        /// <param name="result"><see cref="PostResult"/></param>
        /// <param name="viewManager"><see cref="IViewManager"/></param>
        public void AfterPayOut(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager)
        {
        }

        /// <summary>
        /// AfterXReport
        /// </summary>
        /// <param name="device"><see cref="ICashRegisterInfo"/></param>
        /// <param name="result"><see cref="PostResult"/></param>
        /// <param name="viewManager"><see cref="IViewManager"/></param>
        public void AfterXReport(ICashRegisterInfo device, PostResult result, IViewManager viewManager)
        {
        }

        /// <summary>
        /// AfterZReport
        /// </summary>
        /// <param name="device"><see cref="ICashRegisterInfo"/></param>
        /// <param name="result"><see cref="PostResult"/></param>
        /// <param name="authUser"><see cref="IUser"/></param>
        /// <param name="viewManager"><see cref="IViewManager"/></param>
        public void AfterZReport(ICashRegisterInfo device, PostResult result, IUser authUser, IViewManager viewManager)
        {
        }

        /// <summary>
        /// BeforeDoCheckAction
        /// </summary>
        /// <param name="chequeTask"><see cref="ChequeTask"/></param>
        /// <param name="device"><see cref="ICashRegisterInfo"/></param>
        /// <param name="chequeExtensions"><see cref="CashRegisterChequeExtensions"/></param>
        /// <param name="viewManager"><see cref="IViewManager"/></param>
        /// <returns><see cref="BeforeDoCheckActionResult"/></returns>
        [Log(AttributeExclude = true)]
        public BeforeDoCheckActionResult BeforeDoCheckAction(ChequeTask chequeTask,ICashRegisterInfo device, CashRegisterChequeExtensions chequeExtensions, IViewManager viewManager)
        {
            // The using declaration disposes the Sentry handler when the method returns, on both
            // the success path and the rethrow path.
            using var sentryClient = new SentryHandler();

            // Пытаемся получить открытый заказ.
            var order = PluginContext.Operations.TryGetOrderById(chequeTask.OrderId);

            // Refund handling runs before the delivery-order check, so a refunded delivery order
            // is still recorded even though its cheque is left untouched.
            if (order != null && chequeTask.IsRefund)
                HandleRefundOrder(chequeTask, order);

            // Если заказ не существует, либо это заказ доставки, то выходим.
            if (order == null || order is IDeliveryOrder) return null;

            // Tags and scope are set only for non-delivery orders that exist, so every later
            // breadcrumb and exception report carries this order's details.
            sentryClient.SetOrderTags(order);
            sentryClient.AddOrderToScope(order);

            // The raw JSON strings are kept for the breadcrumbs and the log; the typed lists are
            // parsed separately below.
            var extKegData = PluginContext.Operations.TryGetOrderExternalDataByKey(order, "LanroVel_KegsBeer");
            var extBottleData = PluginContext.Operations.TryGetOrderExternalDataByKey(order, "LanroVel_BottleBeer");

            // If neither key holds any data there is nothing to replace, and the method returns
            // null without building a sales list.
            if (IsNullOrEmpty(extKegData) && IsNullOrEmpty(extBottleData)) return null;

            AddInitialBreadcrumbs(sentryClient, order, chequeTask, extKegData, extBottleData);

            // A missing or unparsable value becomes an empty list, so later code can use both
            // lists without null checks on the lists themselves.
            var kegsList = LanroVelHelper.TryGetExternalData<List<KegExternalDataObject>>(order, "LanroVel_KegsBeer") ?? new List<KegExternalDataObject>();
            var bottleList = LanroVelHelper.TryGetExternalData<List<MarkingProductExternalDataObject>>(order, "LanroVel_BottleBeer") ?? new List<MarkingProductExternalDataObject>();

            // Null elements from the stored JSON are removed because later lambdas read x.Dish.Id,
            // x.ProductId and x.Count on every element.
            if (kegsList.Any(x => x == null))
                kegsList = kegsList.Where(x => x != null).ToList();

            if (bottleList.Any(x => x == null))
                bottleList = bottleList.Where(x => x != null).ToList();

            sentryClient.AddBeerListToScope(kegsList, bottleList);

            // Works on a copy of the sales list, so adding and removing entries does not change
            // chequeTask.Sales itself; the ChequeSale objects in it are still the same references.
            var editChequeSaleList = new List<ChequeSale>(chequeTask.Sales);

            sentryClient.AddChequeTaskToScope(chequeTask);
            // ProcessSales must run before ValidateSalesSum, because the validation sums the
            // rewritten list and adjusts one of its new sales.
            PluginContext.Log.Info("Старт обработки позиций в чеке");
            try
            {
                ProcessSales(sentryClient, editChequeSaleList, kegsList, bottleList, viewManager);
                ValidateSalesSum(chequeTask, editChequeSaleList, bottleList, kegsList);
                LogInfo(extKegData, extBottleData, chequeTask, editChequeSaleList);
                sentryClient.CaptureMessage("BeforeDoCheckAction: completed its work!");
                return new BeforeDoCheckActionResult { Sales = editChequeSaleList };
            }
            catch (Exception exception)
            {
                // The log is written on failure as well, showing how far the sales list was
                // rewritten before the exception.
                LogInfo(extKegData, extBottleData, chequeTask, editChequeSaleList);
                sentryClient.HandleException("ChequeTaskProcessor", sentryClient, exception, order);
                // With no view manager there is no screen to show the error, so the message goes
                // out as an external warning; the exception is then rethrown to the caller in
                // every case.
                if (viewManager == null)
                    ExternalOperations.SendExternalMessage(exception.Message, ExternalOperations.MessageType.warn);
                throw;
            }
        }

        /// <summary>
        /// Logs the refund, adds the order id to LanroVelHandler.RefundedOrder and removes the
        /// order from SoldaFenPlugin.NotSendedCache by its id string.
        /// </summary>
        private void HandleRefundOrder(ChequeTask chequeTask, IOrder order)
        {
            PluginContext.Log.Info($"Возврат заказа #{order.Number}");
            LanroVelHandler.RefundedOrder.Add(chequeTask.OrderId);
            SoldaFenPlugin.NotSendedCache.RemoveOrder(order.Id.ToString());
        }

        /// <summary>
        /// Records the order's state as a breadcrumb at the start of processing; either external
        /// data value may be null when only one key is present.
        /// </summary>
        private void AddInitialBreadcrumbs(SentryHandler sentryClient, IOrder order, ChequeTask chequeTask, string extKegData, string extBottleData)
        {
            var data = new Dictionary<string, string>
            {
                {"Number", order.Number.ToString()},
                {"Id", order.Id.ToString()},
                {"Items Count", order.Items.Count.ToString()},
                { "Items In Cheque", chequeTask.Sales.Count.ToString() },
                {"Cheque sum", chequeTask.ResultSum.ToString(CultureInfo.CurrentCulture)},
                {"ExtKegData", extKegData},
                {"ExtBottleData", extBottleData}
            };

            sentryClient.AddBreadcrumb(data, "Start BeforeDoCheckAction", SentryHandler.BreadcrumbType.@default, "Start", BreadcrumbLevel.Info);
        }

        /// <summary>
        /// Обработка позиций в чеке, для добавление кодов маркировки
        /// </summary>
        /// <param name="sentryClient">Клиент для работы с Sentry</param>
        /// <param name="sales">Список старых позиций в чеке</param>
        /// <param name="kegsList">Список ExtData продуктов на розлив</param>
        /// <param name="bottleList">Список ExtData пивных продуктов</param>
        /// <param name="viewManager"><see cref="IViewManager"/></param>
        private void ProcessSales(SentryHandler sentryClient, List<ChequeSale> sales, List<KegExternalDataObject> kegsList, List<MarkingProductExternalDataObject> bottleList, IViewManager viewManager)
        {
            // Matching is done by product id before splitting, so splitting the records does not
            // change which sales are selected.
            var salesForDelete = GetSalesForDelete(sales, kegsList, bottleList);

            // Each list is split separately: draft records by volume share, bottle records into
            // single units.
            PrepareExtDataForSale(kegsList, sentryClient);
            PrepareExtDataForSale(bottleList, sentryClient);

            sentryClient.LogSalesForDelete(sentryClient, salesForDelete);
            PluginContext.Log.Info("Найдены позиции для изменения кода маркировки " + JsonConvert.SerializeObject(salesForDelete));

            // This copy is passed into ProcessSale, but ProcessSale never reads it.
            var oldSalesList = new List<ChequeSale>(sales);

            foreach (var sale in salesForDelete)
            {
                // Each selected sale adds one or more new sales to the end of the same list; the
                // selected originals stay in place until RemoveOldSales runs below.
                ProcessSale(sentryClient, sale, kegsList, bottleList, sales, oldSalesList, viewManager);
            }

            sentryClient.AddCustomSalesToScope(sales);

            // Удаляем старую позицию
            RemoveOldSales(sales, salesForDelete);
        }

        /// <summary>
        /// Turns every record whose Count is above one into single-unit records. For draft records
        /// it also splits the volume among them.
        /// </summary>
        private void PrepareExtDataForSale<T>(List<T> list, SentryHandler sentry) where T : ExternalProductData, new()
        {
            sentry.AddBreadcrumb(new Dictionary<string, string> { { "Editing List", JsonConvert.SerializeObject(list) } }, "Разделение extData для подставления в чек", SentryHandler.BreadcrumbType.info, "Editing", BreadcrumbLevel.Info);

            // Enumerates a snapshot, so the copies appended inside the loop are not split again.
            foreach (var keg in list.Where(x => x.Count > decimal.One).ToList())
            {
                // The original count is kept because keg.Count drops on every pass while each
                // copy's volume share is computed against the starting count.
                var baseCount = keg.Count;

                while (keg.Count > decimal.One)
                {
                    var newKeg = new T();
                    // Shallow copy of every public property, including Processing, Volume and the
                    // Dish reference, so the copies share any referenced objects with the source.
                    foreach (var propInfo in typeof(T).GetProperties())
                    {
                        propInfo.SetValue(newKeg, propInfo.GetValue(keg));
                    }
                    newKeg.Count = decimal.One;

                    if (newKeg is KegExternalDataObject tempKegExt)
                    {
                        // keg.Volume is never changed inside the loop, so every copy gets the same
                        // share. For Count 3 and Volume 1.5, both copies get Volume 0.5 and Count
                        // 1.
                        tempKegExt.Volume = tempKegExt.Volume / baseCount;
                    }

                    keg.Count--;
                    list.Add(newKeg);
                }

                // After the loop the source keeps the remainder: Count 1 for a whole count, or the
                // fraction (2.5 leaves 0.5). Its volume becomes FirstVolume times that remainder,
                // e.g. 0.5 × 0.5 = 0.25.
                if (keg is KegExternalDataObject lastTempKeg)
                {
                    lastTempKeg.Volume = lastTempKeg.FirstVolume * keg.Count;
                }
            }

            sentry.AddBreadcrumb(new Dictionary<string, string> { { "Editing List", JsonConvert.SerializeObject(list) } }, "Результать разделения extData для подставления в чек", SentryHandler.BreadcrumbType.info, "Edit Result", BreadcrumbLevel.Info);
        }

        /// <summary>
        /// Выборка позиций в чеке, которым нужно подставить коды маркировки
        /// </summary>
        /// <param name="sales">Список старых позиций в чеке</param>
        /// <param name="kegsList">Список ExtData продуктов на розлив</param>
        /// <param name="bottleList">Список ExtData пивных продуктов</param>
        /// <returns>Список позиций на удаление</returns>
        private List<ChequeSale> GetSalesForDelete(List<ChequeSale> sales, List<KegExternalDataObject> kegsList, List<MarkingProductExternalDataObject> bottleList)
        {
            // A sale is chosen when its product id appears in either list. Keg records match on
            // Dish.Id, and bottle records match on ProductId.
            var saleList = new List<ChequeSale>();

            saleList.AddRange(sales.Where(x => kegsList != null && kegsList.Select(k => k.Dish.Id).Contains(x.ProductId)));
            saleList.AddRange(sales.Where(x => bottleList != null && bottleList.Select(b => b.ProductId).Contains(x.ProductId)));

            return saleList;
        }

        /// <summary>
        /// Обработка позиции в чеке, для добавление кодов маркировки
        /// </summary>
        /// <param name="sentryClient">Клиент для работы с Sentry</param>
        /// <param name="oldSale">Старая позиция, которую нужно изначально добавить в чек</param>
        /// <param name="kegsList">Список ExtData продуктов на розлив</param>
        /// <param name="bottleList">Список ExtData пивных продуктов</param>
        /// <param name="sales">Список всех новых позиций</param>
        /// <param name="oldSalesList">Список нерпервбразованных позиций</param>
        /// <param name="viewManager"><see cref="IViewManager"/></param>
        private void ProcessSale(SentryHandler sentryClient, ChequeSale oldSale, List<KegExternalDataObject> kegsList, List<MarkingProductExternalDataObject> bottleList, List<ChequeSale> sales, List<ChequeSale> oldSalesList, IViewManager viewManager)
        {
            // Builds one new sale per loop pass from the next unused keg or bottle record for this
            // product. Each record used is marked Processing so it is not used again.
            PluginContext.Log.Info($"Обработка позиции в чеке {oldSale.Name} - {oldSale.ProductId}");
            // This may raise oldSale.Amount first, so the loop below runs over the quantity parsed
            // from the name.
            SplitSaleNameIfNecessary(sentryClient, oldSale, kegsList, bottleList);

            // Tracks how much of the sale's amount is still unmatched. Each keg used reduces it by
            // its own Count.
            decimal? count = oldSale.Amount;

            // With a decimal amount the loop runs ceiling(Amount) times. For 2.5 it runs for i =
            // 0, 1 and 2, matching the split records with counts 1, 1 and 0.5.
            for (var i = 0; i < oldSale.Amount; i++)
            {
                // Bottles are taken in list order. When every bottle for this product is already
                // Processing, the result is null.
                var bottle = bottleList.FirstOrDefault(x => !x.Processing && x.ProductId == oldSale.ProductId);

                KegExternalDataObject keg;
                // For a whole amount, only whole-count kegs are taken.
                if (oldSale.Amount % 1 == decimal.Zero)
                    keg = kegsList.FirstOrDefault(x => !x.Processing && x.Dish.Id == oldSale.ProductId && x.Count % decimal.One == decimal.Zero);
                else
                {
                    // For a fractional amount, a keg whose Count equals the remaining amount is
                    // preferred, then a whole-count keg, then any unused keg. With 2.5 the passes
                    // take 1 (2.5 left), 1 (1.5 left), then the 0.5 keg once 0.5 remains.
                    keg = kegsList.FirstOrDefault(x => !x.Processing && x.Dish.Id == oldSale.ProductId && x.Count == count) ??
                          kegsList.FirstOrDefault(x => !x.Processing && x.Dish.Id == oldSale.ProductId && x.Count % decimal.One == decimal.Zero) ??
                          kegsList.FirstOrDefault(x => !x.Processing && x.Dish.Id == oldSale.ProductId);
                }

                // When both keg and bottle are null, GenerateChequeData falls back to a plain
                // single-unit copy of the old sale.
                var tempSale = CreateChequeSale(oldSale, keg, bottle, viewManager);

                // Делаем этот ключ пива использованным что бы не добавлять по несколько раз
                if (bottle != null) bottle.Processing = true;

                // Делаем этот ключ пива использованным что бы не добавлять по несколько раз
                if (keg != null)
                {
                    keg.Processing = true;
                    count -= keg.Count;
                }

                // Appended to the working list that the caller returns; the old sale is removed
                // later, not here.
                sales.Add(tempSale);
                sentryClient?.AddBreadcrumb(new Dictionary<string, string> { { "EditChequeSale", JsonConvert.SerializeObject(tempSale) } }, "Result of product change", SentryHandler.BreadcrumbType.query, "Edit Result", BreadcrumbLevel.Info);
            }
        }

        /// <summary>
        /// Only sales with an amount of exactly one are changed. If the name has a token equal to
        /// the product's unit name plus a period, the token before it is parsed with the current
        /// culture and multiplied into Amount. For the remainder " 3 pcs." and unit "pcs", the
        /// tokens are "", "3", "pcs.", so Amount goes from 1 to 3.
        /// </summary>
        private void SplitSaleNameIfNecessary(SentryHandler sentryClient, ChequeSale oldSale, List<KegExternalDataObject> kegsList, List<MarkingProductExternalDataObject> bottleList)
        {
            // Kegs are searched before bottles. The product name is cut from the sale name so that
            // its own words are not read as the quantity; a sale name without it gives no tokens.
            var productName = GetProductNameFromKegsList(oldSale, kegsList) ?? GetProductNameFromBottleList(oldSale, bottleList) ?? string.Empty;
            // Replace removes every occurrence of the product name. Splitting on single spaces can
            // leave empty tokens.
            var strs = IsNullOrEmpty(productName) ? new List<string>() : oldSale.Name.Replace(productName, "").Split(' ').ToList();
            if (oldSale.Amount == decimal.One)
            {
                var newAmount = new decimal();
                var unitName = PluginContext.Operations.GetProductById(oldSale.ProductId).MeasuringUnitName;
                // The last matching token is used, and the comparison is exact and case-sensitive.
                var index = strs.FindLastIndex(x => x.Equals(unitName + "."));
                if (index != -1)
                {
                    index--;
                    if (decimal.TryParse(strs[index], out newAmount))
                    {
                        var data = new Dictionary<string, string> { { "Name", oldSale.Name }, { "Split", JsonConvert.SerializeObject(strs) }, { "OldAmount", oldSale.Amount.Value.ToString(CultureInfo.CurrentCulture) }, { "NewAmount", newAmount.ToString(CultureInfo.CurrentCulture) } };
                        PluginContext.Log.Info($"Включено округление. Изменение количества для продукта в чеке {oldSale.Name} c {oldSale.Amount} на {newAmount}");
                        oldSale.Amount *= newAmount;
                        sentryClient.AddBreadcrumb(data, "Split product name.", SentryHandler.BreadcrumbType.debug, "Split", BreadcrumbLevel.Warning);
                    }
                }
            }
        }

        /// <summary>
        /// Returns a name only if a bottle record for the same product appears inside the sale
        /// name; otherwise, or for a null list, it returns null.
        /// </summary>
        private static string GetProductNameFromBottleList(ChequeSale oldSale, List<MarkingProductExternalDataObject> bottleList) => 
            bottleList?.FirstOrDefault(x => x.ProductId.Equals(oldSale.ProductId) && oldSale.Name.Contains(x.ProductName))?.ProductName;

        /// <summary>
        /// Same lookup as the bottle version, but matched on the keg's Dish.Id.
        /// </summary>
        private static string GetProductNameFromKegsList(ChequeSale oldSale, List<KegExternalDataObject> kegsList) => 
            kegsList?.FirstOrDefault(x => x.Dish.Id.Equals(oldSale.ProductId) && oldSale.Name.Contains(x.ProductName))?.ProductName;

        /// <summary>
        /// The new sale takes its name, price, amount, discount, increase, sum and Ffd12 from the
        /// computed data. Every other field is copied from the old sale, and ItemCategory gets the
        /// class default when the old one is empty.
        /// </summary>
        private ChequeSale CreateChequeSale(ChequeSale oldSale, KegExternalDataObject keg, MarkingProductExternalDataObject bottle, IViewManager viewManager)
        {
            var chequeData = GenerateChequeData(keg, bottle, oldSale, viewManager);

            return new ChequeSale(chequeData.Name, oldSale.Code, chequeData.Price, chequeData.Amount, oldSale.GuestName, oldSale.Section, oldSale.Vat, chequeData.DiscountSum, chequeData.IncreaseSum, chequeData.Sum, oldSale.TaxId)
            {
                Comment = oldSale.Comment,
                Contractor = oldSale.Contractor,
                Discount = oldSale.Discount,
                Ffd12 = chequeData.Ffd12 ?? oldSale.Ffd12,
                CommodityMark = oldSale.CommodityMark,
                CommodityCode = oldSale.CommodityCode,
                Increase = oldSale.Increase,
                ItemCategory = IsNullOrEmpty(oldSale.ItemCategory) ? ItemCategory : oldSale.ItemCategory,
                ProductId = oldSale.ProductId,
                TaricCode = oldSale.TaricCode,
                GtinCode = oldSale.GtinCode,
                IsTaxable = oldSale.IsTaxable,
                TaxId = oldSale.TaxId,
                TransferType = oldSale.TransferType,
                UkraineChequeSaleData = oldSale.UkraineChequeSaleData
            };
        }

        /// <summary>
        /// Per-unit money is the old sale's value divided by its amount and rounded to two places.
        /// For a draft record the printed amount is the poured volume, and the sum is the unit sum
        /// times keg.Count.
        /// </summary>
        private ChequeData GenerateChequeData(KegExternalDataObject keg, MarkingProductExternalDataObject bottle, ChequeSale oldSale, IViewManager viewManager)
        {
            if (keg != null)
            {
                // Both volumes must be set, because the split in PrepareExtDataForSale relies on
                // Volume and FirstVolume.
                if (keg.Volume == decimal.Zero || keg.FirstVolume == decimal.Zero)
                    throw new Exception("Продукту \"" + keg.ProductName + "\" не введен объем пролива!");

                // The zero checks come first, because the values below divide by oldSale.Amount
                // and scale by keg.Count.
                if (keg.Count == decimal.Zero || oldSale.Amount == decimal.Zero)
                    throw new Exception("Кол-во продукта \"" + keg.ProductName + "\" в заказе не может ровняться нулю!");

                // Example: old Sum 300 and Amount 2 give Price 150. A keg with Count 1 gives Sum
                // 150, and one with Count 0.5 gives Sum 75, both with the keg's Volume as the
                // amount.
                return new ChequeData
                {
                    Name = keg.ProductName,
                    Amount = keg.Volume,
                    DiscountSum = Math.Round(oldSale.DiscountSum.Value / oldSale.Amount.Value, 2),
                    IncreaseSum = Math.Round(oldSale.IncreaseSum.Value / oldSale.Amount.Value, 2),
                    Price = Math.Round(oldSale.Sum.Value / oldSale.Amount.Value, 2),
                    Sum = Math.Round((oldSale.Sum.Value / oldSale.Amount.Value) * keg.Count, 2),
                    Ffd12 = LanroVelHelper.GetFormattedFfd12Data(keg, oldSale, viewManager) ?? oldSale.Ffd12
                };
            }

            if (bottle != null)
            {
                // A bottle must still have a count of one here; after PrepareExtDataForSale splits
                // the list, this holds unless the stored count was below one.
                if (bottle.Count != decimal.One)
                    throw new Exception("Продукт \"" + bottle.ProductName + "\" должен быть разделен по одной штуке в заказе!");

                if (IsNullOrEmpty(bottle.Cis) && IsNullOrEmpty(bottle.Gtin))
                    throw new Exception("Необходимо отсканировать код маркировки продукту \"" + bottle.ProductName + "\"!");

                // The default MarkStatus value is treated the same as forbidden, so a code with no
                // validation result is rejected.
                if (bottle.MarkStatus == MarkStatus.forbidden || bottle.MarkStatus == default(MarkStatus))
                    throw new Exception("Необходимо отсканировать другой код маркировки у продукта \"" + bottle.ProductName + "\". Код маркировки не прошел валидацию");

                // A bottle sale is always one unit, and its sum equals its rounded unit price.
                return new ChequeData
                {
                    Name = bottle.ProductName,
                    Amount = bottle.Count,
                    DiscountSum = Math.Round(oldSale.DiscountSum.Value / oldSale.Amount.Value, 2),
                    IncreaseSum = Math.Round(oldSale.IncreaseSum.Value / oldSale.Amount.Value, 2),
                    Price = Math.Round(oldSale.Sum.Value / oldSale.Amount.Value, 2),
                    Sum = Math.Round(oldSale.Sum.Value / oldSale.Amount.Value, 2),
                    Ffd12 = LanroVelHelper.GetFormattedFfd12Data(bottle, oldSale, viewManager) ?? oldSale.Ffd12
                };
            }

            // Fallback when no record is left for a unit. It keeps the old name and price with
            // amount one; discount and increase are divided but not rounded.
            return new ChequeData
            {
                Name = oldSale.Name,
                Amount = decimal.One,
                DiscountSum = oldSale.DiscountSum.Value / oldSale.Amount.Value,
                IncreaseSum = oldSale.IncreaseSum.Value / oldSale.Amount.Value,
                Price = oldSale.Price.Value,
                Sum = Math.Round(oldSale.Sum.Value / oldSale.Amount.Value, 2),
                Ffd12 = oldSale.Ffd12
            };
        }

        /// <summary>
        /// Удаление старой позиции
        /// </summary>
        /// <param name="sales">Список БЕЗ разделения</param>
        /// <param name="salesForDelete">Список выборки на удаление из общего списка</param>
        private static void RemoveOldSales(List<ChequeSale> sales, List<ChequeSale> salesForDelete)
        {
            // Only the original sale objects are removed; the new sales are separate instances and
            // stay in the list.
            foreach (var sale in salesForDelete)
            {
                sales.Remove(sale);
            }
        }

        /// <summary>
        /// Проверяем совпадает ли сумма позиций в чеке с общей суммой чека
        /// </summary>
        internal void ValidateSalesSum(ChequeTask chequeTask, List<ChequeSale> sales, List<MarkingProductExternalDataObject> markingList, List<KegExternalDataObject> draftList)
        {
            // Totals the item sums and subtracts the cheque's rounding so the result can be
            // compared with ResultSum.
            var salesSum = (sales.Sum(x => x.Sum) - chequeTask.RoundSum);

            if (chequeTask.ResultSum != salesSum)
            {
                // The whole difference goes to one sale: the first one with a positive price whose
                // product is in either list. Example: ResultSum 300 and item sums 150.01 + 150.00
                // give −0.01, and the first sale becomes 150.00.
                var roundValue = chequeTask.ResultSum - salesSum;
                var saleForAdditionalRound = sales.FirstOrDefault(x => x.Price > 0 && (markingList.Select(m => m.ProductId).Contains(x.ProductId) || draftList.Select(m => m.Dish.Id).Contains(x.ProductId)));
                if (saleForAdditionalRound != null) 
                    saleForAdditionalRound.Sum += roundValue;

                PluginContext.Log.Info($"Обнаружено расхождение суммы чека. Сумма чека {chequeTask.ResultSum}. Сумма позиций {salesSum}. Разница {roundValue}");
            }

            // The total is recomputed after the adjustment. If no sale qualified, the mismatch
            // remains and the exception below is thrown.
            salesSum = (sales.Sum(x => x.Sum) - chequeTask.RoundSum);

            if (chequeTask.ResultSum != salesSum) throw new Exception("Сумма чека не совпадает с суммой продуктов в чеке!");
        }

        /// <summary>
        /// One log entry holds both raw external data strings, the original cheque task and the
        /// rewritten sales; it is written on both the success and failure paths.
        /// </summary>
        private static void LogInfo(string extKegData, string extBottleData, ChequeTask chequeTask, List<ChequeSale> sales)
        {
            PluginContext.Log.Info("BeforeDoCheckAction:" +
                            "\nKegExternalDataInfos: " + extKegData +
                            "\nBottleExternalDataInfos: " + extBottleData +
                            "\nChequeTask: " + JsonConvert.SerializeObject(chequeTask) +
                            "\nNew Sales: " + JsonConvert.SerializeObject(sales));
        }

        /// <summary>
        /// BeforePayIn
        /// </summary>
        /// <param name="device"><see cref="ICashRegisterInfo"/></param>
        /// <param name="sumToPayIn">Сумма для внесения</param>
        /// <param name="isCloseSession">isCloseSession</param>
        /// <param name="cashier"><see cref="IUser"/></param>
        /// <param name="viewManager"><see cref="IViewManager"/></param>
        public void BeforePayIn(ICashRegisterInfo device, decimal sumToPayIn, bool isCloseSession, IUser cashier, IViewManager viewManager)
        {
        }

        /// <summary>
        /// BeforePayOut
        /// </summary>
        /// <param name="device"><see cref="ICashRegisterInfo"/></param>
        /// <param name="availableSum">availableSum</param>
        /// <param name="sumToPayOut">Сумма для выдачи</param>
        /// <param name="isCloseSession">isCloseSession</param>
        /// <param name="cashier"><see cref="IUser"/></param>
        /// <param name="viewManager"><see cref="IViewManager"/></param>
        public void BeforePayOut(ICashRegisterInfo device, decimal availableSum, ref decimal sumToPayOut, bool isCloseSession, IUser cashier, IViewManager viewManager)
        {
        }

        /// <summary>
        /// BeforeXReport
        /// </summary>
        /// <param name="device"><see cref="ICashRegisterInfo"/></param>
        /// <param name="authUser"><see cref="IUser"/></param>
        /// <param name="viewManager"><see cref="IViewManager"/></param>
        public void BeforeXReport(ICashRegisterInfo device, IUser authUser, IViewManager viewManager)
        {
        }

        /// <summary>
        /// BeforeZReport
        /// </summary>
        /// <param name="device"><see cref="ICashRegisterInfo"/></param>
        /// <param name="cashRest">cashRest</param>
        /// <param name="authUser"><see cref="IUser"/></param>
        /// <param name="viewManager"><see cref="IViewManager"/></param>
        public void BeforeZReport(ICashRegisterInfo device, decimal cashRest, IUser authUser, IViewManager viewManager)
        {
        }
    }
}
