using System;
using System.Collections.Generic;
using System.Linq;
using Get.Front.SoldaFen.Models.DTOs;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Get.Front.SoldaFen.Models.Devices;
using Get.Front.SoldaFen.Models.Helpers;
using Resto.Front.Api.Attributes.JetBrains;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Devices;
using Resto.Front.Api.UI;
using Resto.Front.Api.Exceptions;
using System.Globalization;
using Resto.Front.Api.Data.Organization;
using Sentry.Protocol;

namespace Get.Front.SoldaFen.Models
{
   /// <summary>
   ///     Чековый процессор
   /// </summary>
   [UsedImplicitly]
   public class ChequeTaskProcessor : IChequeTaskProcessor
   {
      /// <summary>
      /// Applied to every replacement line, whatever the product.
      /// </summary>
      private const string TaricCode = "2203 00 090 0"; // Код Тарик

      /// <summary>
      /// Set on each new line to mark it as a product labelled with identification means.
      /// </summary>
      private const string ItemCategory = "31"; // Признак категории продуктов, размеченных средствами идентификации

      /// <summary>
      /// Constructor
      /// </summary>
      public ChequeTaskProcessor()
      {

      }

      public bool IsPrimary => true;

      /// <summary>
      /// Retrieves extended information after and action with cheque
      /// is done by cash register driver.
      /// May be called even if an action with cheque was not successful.
      /// </summary>
      /// <param name="chequeTask">
      /// A cheque action task. It is either of CashbackTask, InsertChequeTask, InsuranceTask, 
      /// PayOutFromCashDrawerTask, SuspendInBankTask, CancelBankingOperationTask or ChequeTask.
      /// </param>
      /// <param name="result">A result of action with cheque.</param>
      /// <param name="device">A device object.</param>
      /// <param name="viewManager">A ViewManager object.</param>
      public void AfterDoCheckAction(ChequeTask chequeTask, PostResult result, ICashRegisterInfo device,
         IViewManager viewManager)
      {
      }

      /// <summary>
      /// Retrieves extended information after a deposit on a cash drawer
      /// is done by cash register driver.
      /// </summary>
      /// <param name="device">A device object.</param>
      /// <param name="sum">A user input sum.</param>
      /// <param name="result">A result of deposit.</param>
      /// <param name="viewManager">A ViewManager object.</param>
      public void AfterPayIn(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager)
      {
      }

      /// <summary>
      /// Retrieves extended information after a payout on a cash drawer
      /// is done by cash register driver.
      /// </summary>
      /// <param name="device">A  device object.</param>
      /// <param name="sum">A user input sum.</param>
      /// <param name="result">A result of payout.</param>
      /// <param name="viewManager">A ViewManager object.</param>
      public void AfterPayOut(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager)
      {
      }

      /// <summary>
      /// Retrieves extended information after an X-report
      /// is done by cash register driver.
      /// </summary>
      /// <param name="device">A device object.</param>
      /// <param name="result">A result of action.</param>
      /// <param name="viewManager">A ViewManager object.</param>
      public void AfterXReport(ICashRegisterInfo device, PostResult result, IViewManager viewManager)
      {
      }

      /// <summary>
      /// Retrieves extended information after a Z-report
      /// is done by cash register driver.
      /// </summary>
      /// <param name="device">A device object.</param>
      /// <param name="result">A result of action.</param>
      /// <param name="authUser">An information about a user who did the operation.</param>
      /// <param name="viewManager">A ViewManager object.</param>
      public void AfterZReport(ICashRegisterInfo device, PostResult result, IUser authUser, IViewManager viewManager)
      {
      }

      /// <summary>
      /// Tasks to be performed before calling a cheque task.
      /// </summary>
      /// <param name="chequeTask">An cheque task to call.</param>
      /// <param name="device">A device object.</param>
      /// <param name="chequeExtensions">Some extensions.</param>
      /// <param name="viewManager">A ViewManager object.</param>
      /// <returns>Extensions with modified cheque sales if necessary.</returns>
      public BeforeDoCheckActionResult BeforeDoCheckAction(ChequeTask chequeTask, ICashRegisterInfo device,
         CashRegisterChequeExtensions chequeExtensions, IViewManager viewManager)
      {
         // Disposed on every path out of the method, including the early returns and the rethrow.
         using var sentryClient = new SentryHandler();
         var order = PluginContext.Operations.TryGetOrderById(chequeTask.OrderId);

         if (order == null)
         {
            return null;
         }

         // Refunds are checked before the delivery check, so delivery refunds are also recorded
         // and removed from the unsent cache.
         if (chequeTask.IsRefund)
         {
            HandleRefundOrder(chequeTask, order);
            return null;
         }

         // Delivery orders are printed with their original lines.
         if (order is IDeliveryOrder)
         {
            return null;
         }

         sentryClient.SetOrderTags(order);
         sentryClient.AddOrderToScope(order);

         // Either key may be missing; the cheque is changed only when at least one has data.
         var extKegData = PluginContext.Operations.TryGetOrderExternalDataByKey(order, "LanroVel_KegsBeer");
         var extBottleData = PluginContext.Operations.TryGetOrderExternalDataByKey(order, "LanroVel_BottleBeer");

         // Return if external data for kegs and bottles is missing
         if (string.IsNullOrEmpty(extKegData) && string.IsNullOrEmpty(extBottleData))
         {
            return null;
         }

         AddInitialBreadcrumbs(sentryClient, order, chequeTask, extKegData, extBottleData);

         // An empty string deserializes to null rather than an empty list, so a missing key leaves
         // that list null; every later lookup on these lists uses null checks for that reason.
         var kegsList = JsonConvert.DeserializeObject<List<KegExternalDataObject>>(extKegData ?? string.Empty);
         var bottleList = JsonConvert.DeserializeObject<List<BottleBeerExternalDataObject>>(extBottleData ?? string.Empty);

         sentryClient.AddBeerListToScope(kegsList, bottleList);

         // Works on a copy, so the task's own sales stay as they are unless the new list is
         // returned.
         var sales = new List<ChequeSale>(chequeTask.Sales);
         sentryClient.AddChequeTaskToScope(chequeTask);

         try
         {
            ProcessSales(sentryClient, sales, kegsList, bottleList, viewManager);
            ValidateSalesSum(chequeTask, sales);

            LogInfo(extKegData, extBottleData, chequeTask, sales);
            sentryClient.CaptureMessage("BeforeDoCheckAction: completed its work!");

            return new BeforeDoCheckActionResult { Sales = sales };
         }
         catch (Exception ex)
         {
            // Logs the partial state before rethrowing, so a failed match or a sum mismatch leaves
            // a trace, and the cheque action is not run with half-changed lines.
            LogInfo(extKegData, extBottleData, chequeTask, sales);
            sentryClient.HandleException(nameof(ChequeTaskProcessor), sentryClient, ex, order);
            throw;
         }
      }

      private void HandleRefundOrder(ChequeTask chequeTask, IOrder order)
      {
         // Records the refund and drops the order from the unsent cache; the cheque itself is left
         // as it is.
         PluginContext.Log.Info($"Refunded Order #{order.Number}");
         LanroVelHandler.RefundedOrder.Add(chequeTask.OrderId);
         SoldaFenPlugin.NotSendedCache.RemoveOrder(order.Id.ToString());
      }

      private void AddInitialBreadcrumbs(SentryHandler sentryClient, IOrder order, ChequeTask chequeTask, string extKegData, string extBottleData)
      {
         var data = new Dictionary<string, string>
         {
            {"Number", order.Number.ToString()},
            {"Id", order.Id.ToString()},
            {"Items Count", order.Items.Count.ToString()},
            {"Items In Cheque", chequeTask.Sales.Count.ToString()},
            {"Cheque sum", chequeTask.ResultSum.ToString(CultureInfo.CurrentCulture)},
            {"ExtKegData", extKegData},
            {"ExtBottleData", extBottleData}
         };
         sentryClient.AddBreadcrumb(data, "Start BeforeDoCheckAction", SentryHandler.BreadcrumbType.@default, "Start", BreadcrumbLevel.Info);
      }

      private void ProcessSales(SentryHandler sentryClient, List<ChequeSale> sales, List<KegExternalDataObject> kegsList, List<BottleBeerExternalDataObject> bottleList, IViewManager viewManager)
      {
         // A product found in both the keg and the bottle data gets added twice here, so
         // ProcessSale runs twice for that line.
         var salesForDelete = GetSalesForDelete(sales, kegsList, bottleList);

         sentryClient.LogSalesForDelete(sentryClient, salesForDelete);
         
         foreach (var oldSale in salesForDelete)
         {
            ProcessSale(sentryClient, oldSale, kegsList, bottleList, sales, viewManager);
         }
         
         sentryClient.AddCustomSalesToScope(sales);
         // Old lines are removed only after every replacement has been appended, so the loop above
         // never sees a list it is changing.
         RemoveOldSales(sales, salesForDelete);
      }

      private List<ChequeSale> GetSalesForDelete(List<ChequeSale> sales, List<KegExternalDataObject> kegsList, List<BottleBeerExternalDataObject> bottleList)
      {
         var salesForDelete = new List<ChequeSale>();

         salesForDelete.AddRange(sales.Where(x =>
            kegsList != null && kegsList.Select(k => k.Dish.Id).Contains(x.ProductId)));

         salesForDelete.AddRange(sales.Where(x =>
            bottleList != null && bottleList.Select(b => b.ProductId).Contains(x.ProductId)));

         return salesForDelete;
      }

      private void ProcessSale(SentryHandler sentryClient, ChequeSale oldSale, List<KegExternalDataObject> kegsList, List<BottleBeerExternalDataObject> bottleList, List<ChequeSale> sales, IViewManager viewManager)
      {
         const int amount = 1; // Количество
         var counter = 0m;
         var hadMiss = false;

         SplitSaleNameIfNecessary(sentryClient, oldSale, kegsList, bottleList);

         // Splits off the fractional part of the line sum before flooring, e.g. Sum 250.75 gives
         // 0.75 and the line keeps 250.
         var remainder = (oldSale.Sum % amount).GetValueOrDefault();
         oldSale.Sum = Math.Floor((decimal) oldSale.Sum); //Отрезаем дробную часть
         // Also adds the whole-unit remainder that cannot be spread evenly over the containers,
         // e.g. Sum 250 with Amount 3 adds 250 % 3 = 1, so the remainder becomes 1.75.
         if (oldSale.Amount >= amount || (oldSale.Sum < amount && oldSale.Sum > 0))
         {
            remainder += (oldSale.Sum % oldSale.Amount).GetValueOrDefault();
         }

         // counter counts container units already covered, and x caps the loop at Amount passes,
         // so a sale with no matching containers still ends.
         for (var x = 0; x < oldSale.Amount && counter < oldSale.Amount; x++)
         {
            var selectedProduct = FindBeerForSale(sentryClient, bottleList, kegsList, oldSale, ref counter);

            var bottle = selectedProduct.Bottle;
            var keg = selectedProduct.Keg;

            // A pass with no match still moves counter on by one so the loop can finish; once a
            // miss has happened, each later match takes that one unit back before adding its own
            // count.
            if (keg == null && bottle == null)
            {
               counter += 1;
               hadMiss = true;
            }
            else
            {
               if (hadMiss)
               {
                  counter -= 1;
               }

               // The remainder goes to the first new line only; it is reset to zero right after,
               // so the split lines still add up to the original sum.
               var newSale = CreateChequeSale(oldSale, keg, bottle, ref remainder, viewManager);

               sentryClient.AddBreadcrumb(new Dictionary<string, string> {{"EditChequeSale", JsonConvert.SerializeObject(newSale)}}, "Result of product change", SentryHandler.BreadcrumbType.query, "Edit Result", BreadcrumbLevel.Info);
               sales.Add(newSale);

               if (keg != null)
               {
                  counter += keg.Count;
                  // Marking the container as processed keeps it from matching again for this sale
                  // or for a later sale of the same product.
                  keg.Processing = true;
                  remainder = 0;
               }

               if (bottle != null)
               {
                  counter += bottle.Count;
                  bottle.Processing = true;
                  remainder = 0;
               }
            }
         }
      }
      
      /// <summary>
      /// Handles a sale whose Amount is 1 but whose name carries a count, e.g. product name "Lager"
      /// in "Lager 6" leaves " 6", which splits into "" and "6", so Amount becomes 6.
      /// </summary>
      private void SplitSaleNameIfNecessary(SentryHandler sentryClient, ChequeSale oldSale, List<KegExternalDataObject> kegsList, List<BottleBeerExternalDataObject> bottleList)
      {
         var productName = GetProductNameFromKegsList(oldSale, kegsList) ?? GetProductNameFromBottleList(oldSale, bottleList) ?? string.Empty;
         // A name that holds no stored product name gives no tokens, so its Amount is kept.
         var split = productName.Length == 0 ? Array.Empty<string>() : oldSale.Name.Replace(productName, "").Split(' ');

         if (!(oldSale.Amount.Value == 1 && split.Length > 1 && decimal.TryParse(split[1], out var tmpAmount)))
         {
            return;
         }

         var data = new Dictionary<string, string>
         {
            {"Name", oldSale.Name},
            {"Split", JsonConvert.SerializeObject(split)},
            {"OldAmount", oldSale.Amount.Value.ToString(CultureInfo.CurrentCulture)},
            {"NewAmount", tmpAmount.ToString(CultureInfo.CurrentCulture)}
         };
         oldSale.Amount = oldSale.Amount * tmpAmount;
         sentryClient.AddBreadcrumb(data, "Split product name.", SentryHandler.BreadcrumbType.debug, "Split", BreadcrumbLevel.Warning);
      }

      private static string GetProductNameFromBottleList(ChequeSale oldSale, List<BottleBeerExternalDataObject> bottleList)
      {
         return bottleList?.FirstOrDefault(x => x.ProductId.Equals(oldSale.ProductId) && oldSale.Name.Contains(x.ProductName))?.ProductName;
      }

      private static string GetProductNameFromKegsList(ChequeSale oldSale, List<KegExternalDataObject> kegsList)
      {
         return kegsList?.FirstOrDefault(x => x.Dish.Id.Equals(oldSale.ProductId) && oldSale.Name.Contains(x.ProductName))?.ProductName;
      }

      private (BottleBeerExternalDataObject Bottle, KegExternalDataObject Keg) FindBeerForSale(SentryHandler sentryClient, List<BottleBeerExternalDataObject> bottleList, List<KegExternalDataObject> kegsList, ChequeSale oldSale, ref decimal counter)
      {
         const int amount = 1; // Количество
         // Reads a copy of counter; this method never changes the caller's value through the ref.
         var lcCounter = counter;

         // An exact match, where one container covers the whole sale, is tried first. The fallback
         // accepts a container whose count fits the still uncovered part evenly, so one sale can
         // be spread over several containers of the same product.
         var bottle = bottleList?.FirstOrDefault(
            y => !y.Processing && y.ProductId.Equals(oldSale.ProductId) && oldSale.Name.Contains(y.ProductName) &&
                 oldSale.Amount == y.Count);

         if (bottle == null)
         {
            // With amount 1, the last clause only matches whole counts to whole sale amounts and
            // fractional ones to fractional ones.
            bottle = bottleList?.FirstOrDefault(y => !y.Processing
                                                     && y.ProductId.Equals(oldSale.ProductId) && oldSale.Name.Contains(y.ProductName)
                                                     &&
                                                     (oldSale.Amount - lcCounter == y.Count ||
                                                      (oldSale.Amount - lcCounter) % y.Count == 0) //Если сумка состоит из разных блюд одного продукта
                                                     &&
                                                     ((y.Count % amount == 0 && oldSale.Amount % amount == 0)
                                                      || (y.Count % amount != 0 && oldSale.Amount % amount != 0)));
         }

         // Keg matching uses the dish id where bottles use ProductId; a sale can match both, and
         // CreateChequeSale gives the keg priority.
         var keg = kegsList?.FirstOrDefault(x => !x.Processing && x.Dish.Id.Equals(oldSale.ProductId) && oldSale.Name.Contains(x.ProductName) && oldSale.Amount == x.Count);

         if (keg == null)
         {
            keg = kegsList?.FirstOrDefault(x => !x.Processing
               && x.Dish.Id.Equals(oldSale.ProductId) && oldSale.Name.Contains(x.ProductName)
               && (oldSale.Amount - lcCounter == x.Count || (oldSale.Amount - lcCounter) % x.Count == 0) //Если сумка состоит из разных кег одного продукта
               && ((x.Count % amount == 0 && oldSale.Amount % amount == 0)
                   || (x.Count % amount != 0 && oldSale.Amount % amount != 0)));
         }

         var data = new Dictionary<string, string>
         {
            {"Bottle", JsonConvert.SerializeObject(bottle)},
            {"Keg", JsonConvert.SerializeObject(keg)},
            {"OldSale", JsonConvert.SerializeObject(oldSale)}
         };
         sentryClient.AddBreadcrumb(data, "Find sale for edit", SentryHandler.BreadcrumbType.navigation, "Find Sale", BreadcrumbLevel.Info);

         return (bottle, keg);
      }

      private ChequeSale CreateChequeSale(ChequeSale oldSale, KegExternalDataObject keg, BottleBeerExternalDataObject bottle, ref decimal lcOst, IViewManager viewManager)
      {
         var chequeData = GenerateChequeData(keg, bottle, oldSale, lcOst, viewManager);

         // Fields not derived from the container are copied from the original line so tax, section
         // and marking data carry over.
         return new ChequeSale(chequeData.Name, oldSale.Code, chequeData.Price, chequeData.Amount, oldSale.GuestName, oldSale.Section, oldSale.Vat, chequeData.DiscountSum, chequeData.IncreaseSum, chequeData.Sum, oldSale.TaxId)
         {
            Comment = oldSale.Comment, Contractor = oldSale.Contractor, Discount = oldSale.Discount, Ffd12 = chequeData.Ffd12 ?? oldSale.Ffd12, CommodityMark = oldSale.CommodityMark, CommodityCode = oldSale.CommodityCode, Increase = oldSale.Increase, ItemCategory = ItemCategory, ProductId = oldSale.ProductId, TaricCode = TaricCode, GtinCode = oldSale.GtinCode, IsTaxable = oldSale.IsTaxable, TaxId = oldSale.TaxId, TransferType = oldSale.TransferType, UkraineChequeSaleData = oldSale.UkraineChequeSaleData
         };
      }

      /// <summary>
      /// The keg, or else the bottle, sets the line. ost is taken off the discount and added to the
      /// increase, price and sum. Example, bottle Count 1, old Sum 300, DiscountSum 30, IncreaseSum
      /// 0, Amount 3, ost 0: discount 10, price 110, sum (110 - 10 + 0) * 1 = 100.
      /// </summary>
      private static ChequeData GenerateChequeData(KegExternalDataObject keg, BottleBeerExternalDataObject bottle, ChequeSale oldSale, decimal ost, IViewManager viewManager)
      {
         if (keg != null)
         {
            var chequeData = new ChequeData
            {
               Name = keg.ProductName, Amount = keg.Volume
            };
            // отрезаем дробную часть
            chequeData.DiscountSum = Math.Floor((decimal) ((oldSale.DiscountSum / oldSale.Amount) * keg.Count)) - ost;
            chequeData.IncreaseSum = Math.Floor((decimal) ((oldSale.IncreaseSum / oldSale.Amount) * keg.Count)) + ost;
            // A keg line carries its volume as the amount, so the unit price is split across
            // FirstVolume rather than charged per container.
            chequeData.Price = Math.Floor((decimal) ((((oldSale.Sum + oldSale.DiscountSum) - oldSale.IncreaseSum) / oldSale.Amount) / keg.FirstVolume)) + ost;
            chequeData.Sum = Math.Floor((decimal) ((((((oldSale.Sum + oldSale.DiscountSum) - oldSale.IncreaseSum) / oldSale.Amount) -
                                                     (oldSale.DiscountSum / oldSale.Amount)) + (oldSale.IncreaseSum / oldSale.Amount)) * keg.Count)) + ost;
            // Falls back to the original line's FFD 1.2 data when no formatted data is built for
            // the container.
            chequeData.Ffd12 = LanroVelHelper.GetFormattedFfd12Data(keg, oldSale, viewManager) ?? oldSale.Ffd12;
            return chequeData;
         }

         if (bottle != null)
         {
            var chequeData = new ChequeData
            {
               Name = bottle.ProductName, Amount = bottle.Count
            };
            // отрезаем дробную часть
            chequeData.DiscountSum = Math.Floor((decimal) ((oldSale.DiscountSum / oldSale.Amount) * bottle.Count)) - ost;
            chequeData.IncreaseSum = Math.Floor((decimal) ((oldSale.IncreaseSum / oldSale.Amount) * bottle.Count)) + ost;
            chequeData.Price = Math.Floor((decimal) (((oldSale.Sum + oldSale.DiscountSum) - oldSale.IncreaseSum) / oldSale.Amount)) + ost;
            chequeData.Sum = Math.Floor((decimal) ((((((oldSale.Sum + oldSale.DiscountSum) - oldSale.IncreaseSum) / oldSale.Amount) -
                                                     (oldSale.DiscountSum / oldSale.Amount)) + (oldSale.IncreaseSum / oldSale.Amount)) * bottle.Count)) + ost;
            chequeData.Ffd12 = LanroVelHelper.GetFormattedFfd12Data(bottle, oldSale, viewManager) ?? oldSale.Ffd12;
            return chequeData;
         }

         // Reached only if neither a keg nor a bottle is given; ProcessSale calls this only after
         // a match, and the exception fails the whole cheque.
         throw new Exception("Произошла ошибка сопоставления пивной продукции!");
      }

      private static void RemoveOldSales(List<ChequeSale> sales, List<ChequeSale> salesForDelete)
      {
        
         foreach (var sale in salesForDelete)
         {
            sales.Remove(sale);
         }
      }
      
      /// <summary>
      /// The new lines minus the rounding must equal the cheque total exactly, with no tolerance,
      /// otherwise the cheque is stopped and the error is logged by the caller.
      /// </summary>
      private static void ValidateSalesSum(ChequeTask chequeTask, List<ChequeSale> sales)
      {
         var salesSum = sales.Sum(x => x.Sum) - chequeTask.RoundSum;
         if (chequeTask.ResultSum != salesSum)
         {
            throw new Exception("Сумма позиций не равна сумме чека!");
         }
      }

      private static void LogInfo(string extKegData, string extBottleData, ChequeTask chequeTask, List<ChequeSale> sales)
      {
         PluginContext.Log.Info($"BeforeDoCheckAction:\n" +
                                    $"KegExternalDataInfos: {extKegData}\n" +
                                    $"BottleExternalDataInfos: {extBottleData}\n" +
                                    $"ChequeTask: {JsonConvert.SerializeObject(chequeTask)}\n" +
                                    $"New Sales: {JsonConvert.SerializeObject(sales)}");
      }

      /// <summary>
      /// Retrieves extended information before a deposit on a cash drawer
      /// is done by cash register driver.
      /// </summary>
      /// <param name="device">A device object.</param>
      /// <param name="sumToPayIn">A user input sum.</param>
      /// <param name="isCloseSession"></param>
      /// <param name="cashier">Information about a user who did the operation.</param>
      /// <param name="viewManager">A ViewManager object.</param>
      public void BeforePayIn(ICashRegisterInfo device, decimal sumToPayIn, Boolean isCloseSession, IUser cashier,
         IViewManager viewManager)
      {
      }

      /// <summary>
      /// Retrieves extended information before a payout on a cash drawer
      /// is done by cash register driver.
      /// </summary>
      /// <param name="device">A device object.</param>
      /// <param name="availableSum">Amount of cash available for the operation.</param>
      /// <param name="sumToPayOut">A user input sum.</param>
      /// <param name="isCloseSession"></param>
      /// <param name="cashier">Information about a user who did the operation.</param>
      /// <param name="viewManager">A ViewManager object.</param>
      public void BeforePayOut(ICashRegisterInfo device, decimal availableSum, ref decimal sumToPayOut,
         Boolean isCloseSession, IUser cashier, IViewManager viewManager)
      {
      }

      /// <summary>
      /// Retrieves extended information before an X-report
      /// is done by cash register driver.
      /// </summary>
      /// <param name="device">A device object.</param>
      /// <param name="authUser">An information about a user who did the operation.</param>
      /// <param name="viewManager">A ViewManager object.</param>
      public void BeforeXReport(ICashRegisterInfo device, IUser authUser, IViewManager viewManager)
      {
      }

      public void BeforeZReport(ICashRegisterInfo device, decimal cashRest, IUser authUser, IViewManager viewManager)
      {
         // Throwing cancels the Z-report when the cashier answers No, so the shift stays open.
         if (!viewManager.ShowYesNoPopup("Внимание!", 
               "Проверьте остались ли неотсканированные пустые бутылки для коктелей?\n" + "Продолжить закрытие смены?"))
         {
            throw new OperationCanceledException();
         }
      }
   }
}
