/*
 * Finds order lines whose product is in the LanroVel marking-product list and keeps one record per
 * line in the order's external data under one key. ProcessingMarkingProducts splits multi-unit
 * lines of New orders into single units, then rebuilds the stored records so there is one per
 * current line, with Count equal to the line amount. The CheckMarkingProducts entry points call
 * that processing, then compare lines with records. When a code is missing or invalid they open
 * the scanning window. They cancel by throwing OperationCanceledException for uncoded, unsplit or
 * fractional lines. ParseBarcode and FindProduct turn a scanned string into a GTIN and a product.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Get.Front.SoldaFen.ApiClients.CrptApiClient.DTOs;
using Get.Front.SoldaFen.ApiClients.LanroVelApiClient.DTOs;
using Get.Front.SoldaFen.Services.IikoServices;
using Get.Front.SoldaFen.Services.IikoServices.Enums;
using Get.Front.SoldaFen.Services.IikoServices.Models;
using Get.Front.SoldaFen.Services.IntegrationServices.Sentry;
using Get.Front.SoldaFen.Services.IntegrationServices.Sentry.Enums;
using Get.Front.SoldaFen.UI.Bottle;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.UI;

namespace Get.Front.SoldaFen.Marking.Helpers
{
    /// <summary>
    /// All members are static. State shared between calls lives in LanroVelHandler flags and in the
    /// order's external data, not in instances.
    /// </summary>
    public class MarkingHelper
    {
        /// <summary>
        /// Every read and write of stored marking records in this class uses this key. Changing it
        /// leaves records already stored on orders out of this code's reach.
        /// </summary>
        public const string ExtDataKeyForMarkingProducts = "LanroVel_MarkingProducts";

        /// <summary>
        /// Функция проверки наличия маркируемой продукции в заказе
        /// </summary>
        public static bool TryFindMarkingProductInOrder(IOrder order, out List<object> beerBottle)
        {
            try
            {
                // A HashSet makes each order line one lookup instead of a scan of the product
                // list.
                var markingProductIds =
                    new HashSet<Guid>(LanroVelHandler.ProductData.MarkingProducts.Select(x => x.Id));
                // OfType drops items that are not IOrderProductItem. Deleted lines are skipped
                // too.
                var possibleBottles = order.Items
                    .OfType<IOrderProductItem>()
                    .Where(i =>
                        !i.Deleted &&
                        markingProductIds.Contains(i.Product.Id))
                    .ToList();
                // Lines are handed out as objects, and callers get them back with
                // OfType<IOrderProductItem>.
                beerBottle = possibleBottles.Cast<object>().ToList();
                // True also when no marked line is left but the order still holds stored records.
                // Example: the only marked line was deleted and its record remains. The out list
                // is empty, yet the result is true, so ProcessingMarkingProducts goes on and
                // prunes that record.
                return beerBottle.Any() || (IikoService.TryGetExternalData<List<MarkingProductExternalDataObject>>(order, ExtDataKeyForMarkingProducts) ?? new List<MarkingProductExternalDataObject>()).Any();
            }
            catch (Exception e)
            {
                // On any exception the out list is null and the result is false, so callers take
                // their early return.
                PluginContext.Log.Error($"Ошибка при попытке найти позиции маркированных товара в заказе {order.Number}", e);
                beerBottle = null;
                return false;
            }
        }

        /// <summary>
        /// Returns the marked lines that have no entry in itemMarksDict or whose amount differs
        /// from the entry's Count. With needSplit on a New order, multi-unit lines are first split
        /// and the list is swapped for the split result.
        /// </summary>
        public static List<IOrderProductItem> GetLanroVelMarkingUnprocessedProductsInfo(IOrder order, Dictionary<Guid, MarkingProductExternalDataObject> itemMarksDict, bool needSplit, IOperationService os)
        {
            // A null order or item list yields an empty list instead of an exception.
            if (order == null || order.Items == null)
                return new List<IOrderProductItem>();
            var markingProductIds = LanroVelHandler.ProductData.MarkingProducts
                .Select(y => y.Id).ToHashSet();
            var iProductItems = new List<IOrderProductItem>();

            FillProductItemsFromOrder(iProductItems, order, markingProductIds);
            if (iProductItems.Count == 0)
                return iProductItems;

            PluginContext.Log.Info($@"Проверка на необходимость разделения позиций в заказе = {needSplit && order.Status == OrderStatus.New}");

            // Splitting is limited to New orders. Lines of other statuses are checked as they
            // stand.
            if (needSplit && order.Status == OrderStatus.New)
            {
                SplitProductsInOrder(ref iProductItems, order, os, markingProductIds);
            }
            
            return GetUnprocessedProducts(iProductItems, itemMarksDict);
        }
        
        /// <summary>
        /// A GTIN matches a product's main Gtin or any entry of its optional Gtins list. Two or
        /// more matches throw instead of picking one, and no match throws too, so a returned
        /// product is not null.
        /// </summary>
        public static MarkingProduct FindProduct(string gtin)
        {
            var findByGtins =  LanroVelHandler.ProductData.MarkingProducts.Where(x => x.Gtin == gtin || (x.Gtins?.Contains(gtin) ?? false)).ToList();
            if (findByGtins.Count > 1)
            {
                throw new Exception("Найдено несколько позиций с одинаковым GTIN");
            }
            return findByGtins.FirstOrDefault() ?? throw new Exception("Товар не найден");
        }
        
        /// <summary>
        /// Trimmed input of up to 14 characters is returned as a bare GTIN with IsMarkCode false.
        /// Longer input must match at least one configured rule, and a matching rule marked as a
        /// mistake case rejects it.
        /// </summary>
        public static ScanResult ParseBarcode(string barcode, IOperationService os)
        {
            if (string.IsNullOrWhiteSpace(barcode))
            {
                throw new Exception("Код маркировки не распознан");
            }
            
            var scanCode = barcode.Trim();
            
            // если клиент отсканировал только GTIN
            if (scanCode.Length <= 14)
            {
                return new ScanResult
                {
                    OriginalCode = scanCode,
                    Gtin = scanCode,
                    IsMarkCode = false,
                };
            }
            
            // ориентируемся на правила валидации кодов маркировки.
            var matchedRules = SoldaFenPlugin.PluginConfigurations.MarkingCodeVerificationRules.OrderBy(r => r.Id).ToList().Where(r =>
            {
                // Rules are sorted by Id before matching, so when several mistake rules match, the
                // message at the next step comes from the one with the lowest Id.
                return Regex.IsMatch(scanCode, r.Regex);
            }).ToList();
    
            if (!matchedRules.Any())
            {
                throw new Exception("Код маркировки не распознан");
            }
            
            var foundMatch = matchedRules.FirstOrDefault(r => r.IsMistakeCase);
            // если код не прошел валидацию по правилу ошибки - генерим ошибку
            if (foundMatch != null)
            {
                // The rule's own Message is shown when set; otherwise a generic validation error
                // is used.
                throw new Exception(foundMatch.Message ?? "Код маркировки не прошел валидацию");
            }
            
            // The GTIN is the 14 characters at indexes 2 through 15 of the escaped code. Example:
            // for a 31-character code, characters 3 to 16 become the Gtin. The escaped code must
            // be at least 16 characters long, or Substring throws ArgumentOutOfRangeException.
            var gtin = IikoService.EscapeSpecialCharacters(scanCode).Substring(2, 14);
            
            return new ScanResult
            {
                OriginalCode = scanCode,
                Gtin = gtin,
                IsMarkCode = true,
            };
        }
        
        //Список строк айтемов которые есть в LanroVel но их нет в кеше
        private static List<IOrderProductItem> GetUnprocessedProducts(
            List<IOrderProductItem> iProductItems, 
            Dictionary<Guid, MarkingProductExternalDataObject> itemMarksDict)
        {
            var unprocessedProducts = new List<IOrderProductItem>();
            foreach (var iProductItem in iProductItems)
            {
                MarkingProductExternalDataObject markingProductExternalData;
                // A line is unprocessed when no record is keyed by its id, or when the record's
                // Count differs from its Amount. Example: Amount 1 with Count 1 is skipped, but if
                // the amount becomes 2 the line is returned again.
                if (!itemMarksDict.TryGetValue(iProductItem.Id, out markingProductExternalData) || iProductItem.Amount != markingProductExternalData.Count)
                    unprocessedProducts.Add(iProductItem);
            }

            return unprocessedProducts;
        }

        private static void FillProductItemsFromOrder(
            List<IOrderProductItem> iProductItems, 
            IOrder order, 
            HashSet<Guid> markingProductIds)
        {
            // Appends to the caller's list instead of returning a new one, keeping the order's
            // item sequence.
            var orderItems = order.Items.Where(i => !i.Deleted).OfType<IOrderProductItem>();
            foreach (var iProductItem in orderItems)
            {
                if (markingProductIds.Contains(iProductItem.Product.Id))
                {
                    iProductItems.Add(iProductItem);
                }
            }
        }

        private static void SplitProductsInOrder(
            ref List<IOrderProductItem> iProductItems, 
            IOrder order, 
            IOperationService operationService,
    HashSet<Guid> markingProductIds)
        {
            // Only lines with Amount above 1 need splitting. With none, the caller's list is left
            // untouched.
            var iProductItemSplit = iProductItems.Where(x => x.Amount > 1 && !x.Deleted).ToList();
            if (!iProductItemSplit.Any()) 
                return;

            // A non-null result replaces the caller's list through ref with the marked product
            // lines of the split result. A null result keeps the unsplit list.
            var splitted = IikoService.SplitOrderItems(iProductItemSplit, true, operationService, order);
            if (splitted != null)
            {
                iProductItems = splitted.OfType<IOrderProductItem>().Where(x => markingProductIds.Contains(x.Product.Id)).ToList();
            }
        }

        public static List<MarkingProductExternalDataObject> GetActualProductMarkInfo(IOrder order, IOperationService operationService = null)
        {
            // When the read gives null, an empty list is returned, so callers can enumerate
            // without a null check.
            return IikoService.TryGetExternalData<List<MarkingProductExternalDataObject>>(order, ExtDataKeyForMarkingProducts) ??
                   new List<MarkingProductExternalDataObject>();
        }
        public static void ProcessingMarkingProducts((IOrder order, IOperationService operationService, IViewManager viewManager) tuple)
        {
            // Works on a freshly fetched order. If the order can no longer be found, nothing is
            // changed and the flag is not set.
            var order = PluginContext.Operations.TryGetOrderById(tuple.order.Id);
            if (order == null)
                return;
            PluginContext.Log.Info($"Старт обработки маркированного товара в заказе {tuple.order.Number}");
            if (!MarkingHelper.TryFindMarkingProductInOrder(order, out var markingProductBottles))
                return;
            // The flag stays set while the plugin edits the order itself, and is cleared on the
            // normal exit and when no marked items remain after splitting or on the lookup below.
            LanroVelHandler.IsChangedByPlugin = true;
            //Получение только пивныx позиций
            var beerItems = markingProductBottles.OfType<IOrderProductItem>().ToList()
                            ?? new List<IOrderProductItem>();
            // default of a reference type is null, so this removes null entries before amounts are
            // read.
            if (beerItems.Contains(default))
            {
                beerItems.RemoveAll(x => x == null);
            }
            if (order.Status == OrderStatus.New)
            {
                //Первоначальное разбиение всех пивных позиций в заказе
                if (beerItems.Any(x => x.Amount > 1))
                {
                    // Each multi-unit line gets its own edit session and submit. A failure on one
                    // line is logged and the loop continues with the next line.
                    foreach (var beerItem in beerItems.Where(x => x.Amount > 1))
                    {
                        try
                        {
                            // The order is re-read before each session, so the split is applied to
                            // the state left by the previous submit.
                            tuple.order = tuple.operationService.GetOrderById(tuple.order.Id);
                            var editSession = tuple.operationService.CreateEditSession();
                            PluginContext.Log.Info("Разделение позиций в заказе");
                            // Splitting one unit off while the counter is above 1 turns Amount
                            // into single units. Example: Amount 3 splits at i=3 and i=2, giving
                            // three lines of 1. Amount 2.5 splits at 2.5 and 1.5, leaving 1, 1 and
                            // 0.5.
                            for (var i = beerItem.Amount; i > 1; i--)
                            {
                                editSession.SplitOrderCookingItem(1, tuple.order, beerItem);
                            }

                            // Changes are submitted only when the session recorded some, using the
                            // plugin's credentials.
                            if (editSession.HasChanges)
                                tuple.operationService.SubmitChanges(editSession, LanroVelHandler.Credentials);
                        }
                        catch (Exception e)
                        {
                            PluginContext.Log.Info($"{e}");
                        }
                    }

                    // If no marked lines and no records remain, the flag is cleared and processing
                    // ends.
                    if (!TryFindMarkingProductInOrder(order, out markingProductBottles))
                    {
                        LanroVelHandler.IsChangedByPlugin = false;
                        return;
                    }
                }
            }

            //На случай если ранее уже был добавлен маркированный товар - его нужно будет  удалить, чтобы не было дублей и пересчитать все сначала
            order = PluginContext.Operations.TryGetOrderById(tuple.order.Id);
            // The order is fetched again after any splitting, and marked lines are collected anew
            // before the records are compared.
            if (!TryFindMarkingProductInOrder(order, out markingProductBottles))
            {
                LanroVelHandler.IsChangedByPlugin = false;
                return;
            }
            //Получение только обработанных позиций пива
            var bottleList = new List<MarkingProductExternalDataObject>();
            beerItems = markingProductBottles.OfType<IOrderProductItem>().ToList();
            // tuple is a by-value ValueTuple, so tuple.order here is the caller's order unless the
            // split loop refreshed it.
            bottleList = IikoService.TryGetExternalData<List<MarkingProductExternalDataObject>>(tuple.order, ExtDataKeyForMarkingProducts, tuple.operationService)
                         ?? new List<MarkingProductExternalDataObject>();
            
            //Переполучаем заказ по проблеме с ошибкой на оплату при длительной обработке
            
            order = tuple.operationService.GetOrderById(order.Id);
            
            //Проверка на null в bottleList
            if (bottleList.Any(x => x == null))
            {
                // Null records are dropped before any OrderItemId is read.
                bottleList = bottleList.Where(x => x != null).ToList();
            }
            
            //Переполучаем заказ по проблеме с ошибкой на оплату при длительной обработке
            
            order = tuple.operationService.GetOrderById(order.Id);
            
            //Очищаем bottleList от позиций в случае если их нет в заказе
            if (bottleList.Any(x => !beerItems.Select(y => y.Id).Contains(x.OrderItemId)))
            {
                // Records whose OrderItemId matches no current marked line are removed. The pruned
                // list is written back at once. Example: records for lines A and B with only A
                // left removes B's record and saves one.
                foreach (var misc in bottleList.Where(x => !beerItems.Select(y => y.Id).Contains(x.OrderItemId)).ToArray())
                {
                    PluginContext.Log.Info($"Удаление лишней позиции из заказа {misc.ProductName} - {misc.OrderItemId}");
                    if (bottleList.Contains(misc))
                    {
                        bottleList.Remove(misc);
                    }
                }
                IikoService.AddOrUpdateOrderMarkInfos(order, bottleList, tuple.operationService);
                //Переполучаем заказ по проблеме с ошибкой на оплату при длительной обработке
                order = tuple.operationService.GetOrderById(order.Id);
            }

            // Keeps the first record per OrderItemId so ToDictionary cannot fail on duplicate
            // keys. Later duplicates stay in bottleList.
            var beerList = bottleList
                .GroupBy(x => x.OrderItemId)
                .Select(x => x.FirstOrDefault())
                .Where(x => x != null)
                .ToDictionary(x => x.OrderItemId);
            foreach (var beer in beerItems)
            {
                try
                {
                    order = tuple.operationService.GetOrderById(order.Id);
                    // A line without a record gets a new one built from the line, its product and
                    // the legal person whose token equals the product's. Guid.Empty is used as the
                    // token when the product is not found.
                    if (!beerList.TryGetValue(beer.Id, out var itemMarkInfo))
                    {
                        var itemFromLanroVel = LanroVelHandler.ProductData.MarkingProducts?.FirstOrDefault(x => x.Id == beer.Product.Id);
                        var legalPerson = LanroVelHandler.LegalPersonsList.FirstOrDefault(x => x.LanroVelToken == itemFromLanroVel?.Token);
                        itemMarkInfo = new MarkingProductExternalDataObject(beer, itemFromLanroVel, itemFromLanroVel?.Token ?? Guid.Empty, legalPerson);
                    }
                    else if (bottleList.Contains(itemMarkInfo))
                        bottleList.Remove(itemMarkInfo);

                    // Count is synced to the line's Amount, the value GetUnprocessedProducts and
                    // the payment checks compare against. An existing record is removed first, so
                    // it ends up once at the end of the list.
                    itemMarkInfo.Count = beer.Amount;
                    bottleList.Add(itemMarkInfo);
                }
                catch (Exception e)
                {
                    PluginContext.Log.Info($"{e}");
                    // A failure for one line is logged, sets LanroVelHandler.IsDeletingItem, and
                    // does not stop the loop.
                    LanroVelHandler.IsDeletingItem = true;
                }
            }
            
            //Переполучаем заказ по проблеме с ошибкой на оплату при длительной обработке
            order = tuple.operationService.GetOrderById(order.Id);
            // The whole rebuilt list is written in one call, after the order is fetched again.
            IikoService.AddOrUpdateOrderMarkInfos(order, bottleList, tuple.operationService);
            LanroVelHandler.IsChangedByPlugin = false;
        }
        
        /// <summary>
        /// Runs only when marking products are configured. A multi-unit marked line triggers full
        /// processing, then cancels so the operation is retried on the split lines. A fractional
        /// amount asks the user and cancels on Yes.
        /// </summary>
        public static void CheckMarkingProductsForBill((IOrder order, IOperationService operationService, IViewManager viewManager) obj)
        {
            if (LanroVelHandler.ProductData.MarkingProducts.Any())
            {
                PluginContext.Log.Info("Проверка позиций маркированного товара на разделение в заказе");
                // obj is a by-value tuple, so the refreshed order is seen only inside this method
                // and the calls made from it.
                obj.order = obj.operationService.GetOrderById(obj.order.Id);
                //Получение всех единиц маркированного товара
                var markingProductsList = obj.order.Items
                    .OfType<IOrderProductItem>()
                    .Where(x => !x.Deleted && LanroVelHandler.ProductData.MarkingProducts.Select(y => y.Id).Contains(x.Product.Id)).ToList();
                
                if (markingProductsList.Any())
                {
                    //Поиск неразделенной позиции в общем списке
                    if (markingProductsList.Any(x => x.Amount > 1))
                    {
                        PluginContext.Log.Info("Найдена не разделенная позиция маркированного товара. Будет запущена полная обработка пивных позиций");
                        ProcessingMarkingProducts(obj);
                        // Processing has already split the line when this cancels, so a repeated
                        // attempt can pass this check.
                        throw new OperationCanceledException(
                            $"В заказе имеются не разделенные позиции маркированного товара, они будут разделены автоматически.\nПопробуйте выполнить операцию повторно!");
                    }


                    //Проверка на дробную позицию в списке
                    var markingProductsFractAmount = markingProductsList.Where(x => x.Amount % 1 != 0).ToList();
                    if (markingProductsFractAmount.Any())
                    {
                        PluginContext.Log.Info("В заказе имеются позиции с дробным количеством.");
                        // Without a view manager the fractional case is only logged and the
                        // operation continues. At most two product names are listed.
                        if (obj.viewManager != null && obj.viewManager.ShowYesNoPopup("Внимание", $"В заказе имеются маркированные позиции с дробным количеством: {string.Join(", ", markingProductsFractAmount.Take(2).Select(x => x.Product.Name))}. Отменить операцию для исправления?"))
                        {
                            throw new OperationCanceledException("Операция пречека отменена.");
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Rebuilds the records, loads lines and records, logs context to Sentry, prunes stale
        /// records, then demands codes through the scanning window. The code, split and fractional
        /// checks run last. Any exception is logged by its message and rethrown with its original
        /// stack.
        /// </summary>
        public static void CheckMarkingProductsInOrder((IOrder order, IOperationService operationService, IViewManager viewManager) obj)
        {
            try
            {
                // The Sentry object is disposed at the end of the block, also when one of the
                // checks throws.
                using (var sentry = new Sentry())
                {
                    if (LanroVelHandler.ProductData.MarkingProducts.Any())
                    {
                        PluginContext.Log.Info($"Проверка маркированного товара на готовность к оплате и закрытию заказа {obj.order.Number}");
                        // Runs before the checks so records exist for every current line and
                        // multi-unit lines of a New order are split.
                        ProcessingMarkingProducts(obj);
                        
                        //Проверка для случаев когда предыдущее начисление было неудачным
                        if (!TryGetBottleAndBeerItems(obj, out var bottleList, out var beerItems))
                            return;
                        
                        
                        // Context is attached to the Sentry scope before any removal, so later
                        // reports carry the state as found.
                        SendStartCheckBottlesDataToSentry(obj, sentry, beerItems, bottleList);
                        
                        // Removal edits bottleList in place, so the check below sees the pruned
                        // list.
                        RemoveBottlesFromOrder(obj, bottleList, beerItems, sentry);
                        
                        //Сравнение наличия маркированного товара и его количества в кэше
                        if (IsBeerItemsContainNotMarkingOrNotValidatingProduct(beerItems, bottleList))
                        {
                            PluginContext.Log.Info("Найдены позиции маркированного товара, для которых не отсканирована маркировка или код маркировки не прошёл валидацию!");
                            //Переполучаем заказ по проблеме с ошибкой на оплату при длительной обработке
                            obj.order = obj.operationService.GetOrderById(obj.order.Id);
                            // The popup is skipped when there is no view manager, but the scanning
                            // step still runs.
                            obj.viewManager?.ShowOkPopup("Внимание!", "Не для всех позиций отсканирована маркировка или код маркировки не прошёл валидацию!");
                            // After the scanning window the same check runs on what the window
                            // stored; when it passes, the code, split and fractional checks below
                            // run on that list.
                            bottleList = ProcessUserMarkScanning(obj, beerItems);
                            if (IsBeerItemsContainNotMarkingOrNotValidatingProduct(beerItems, bottleList))
                            {
                                sentry.AddBreadcrumb(null, "Не для всех позиций отсканирована маркировка!!", BreadcrumbType.Error, BreadcrumbCategory.Error, BreadcrumbLevel.Warning);
                                var ex = new OperationCanceledException("Не для всех позиций отсканирована маркировка!");
                                // This path reports the exception to Sentry before throwing. The
                                // delivery variant only adds a breadcrumb.
                                sentry.CaptureException(ex, "Не для всех позиций отсканирована маркировка");
                                throw ex;
                            }
                        }
                        
                        // The two checks after this one may run ProcessingMarkingProducts again
                        // and then cancel, asking the user to retry.
                        CheckCisAndGtinInBottles(obj, bottleList);
                        CheckUnsplittedItems(obj, beerItems);
                        CheckFractAmountItems(obj, beerItems);
                    }
                }
            }
            catch (Exception e)
            {
                // Only the message is logged; the bare throw keeps the original exception and
                // stack for the caller.
                PluginContext.Log.Error(e.Message ?? "");
                throw;
            }
        }
        
        /// <summary>
        /// Same sequence as CheckMarkingProductsInOrder, with two differences. The order is re-read
        /// after the first popup. A second failed check shows a popup pointing to the manual
        /// scanning menu and throws without capturing the exception in Sentry.
        /// </summary>
        public static void CheckMarkingProductsInDeliveryOrder((IOrder order, IOperationService operationService, IViewManager viewManager) obj)
        {
            try
            {
                using (var sentry = new Sentry())
                {
                    if (LanroVelHandler.ProductData.MarkingProducts.Any())
                    {
                        PluginContext.Log.Info($"Проверка маркированного товара на готовность к оплате и закрытию заказа {obj.order.Number}");
                        ProcessingMarkingProducts(obj);
                        
                        //Проверка для случаев когда предыдущее начисление было неудачным
                        if (!TryGetBottleAndBeerItems(obj, out var bottleList, out var beerItems))
                            return;
                        
                        
                        SendStartCheckBottlesDataToSentry(obj, sentry, beerItems, bottleList);
                        
                        RemoveBottlesFromOrder(obj, bottleList, beerItems, sentry);
                        
                        //Сравнение наличия маркированного товара и его количества в кэше
                        if (IsBeerItemsContainNotMarkingOrNotValidatingProduct(beerItems, bottleList))
                        {
                            PluginContext.Log.Info("Найдены позиции маркированного товара, для которых не отсканирована маркировка или код маркировки не прошёл валидацию!");

                            obj.viewManager?.ShowOkPopup("Внимание!", "Найдены позиции маркированного товара, для которых не отсканирована маркировка или код маркировки не прошёл валидацию.");

                            //Переполучаем заказ по проблеме с ошибкой на оплату при длительной обработке
                            obj.order = obj.operationService.GetOrderById(obj.order.Id);
                            bottleList = ProcessUserMarkScanning(obj, beerItems);
                            if (IsBeerItemsContainNotMarkingOrNotValidatingProduct(beerItems, bottleList))
                            {
                                obj.viewManager?.ShowOkPopup("Внимание!", "Найдены позиции маркированного товара, для которых не отсканирована маркировка или код маркировки не прошёл валидацию.\n\nНеобходимо отсканировать коды маркировки через кнопку \"Дополнительно\" - \"Маркированные товары\"");
                                sentry.AddBreadcrumb(null, "Не для всех позиций отсканирована маркировка!!", BreadcrumbType.Error, BreadcrumbCategory.Error, BreadcrumbLevel.Warning);
                                throw new OperationCanceledException("Не для всех позиций отсканирована маркировка!");
                            }
                        }
                        
                        CheckCisAndGtinInBottles(obj, bottleList);
                        CheckUnsplittedItems(obj, beerItems);
                        CheckFractAmountItems(obj, beerItems);
                    }
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.Message ?? "");
                throw;
            }
        }
        
        /// <summary>
        /// The window opens only when some line has Amount 1 or less and a view manager exists. The
        /// records are then read again so that what the window stored is returned. Otherwise the
        /// list read first is returned.
        /// </summary>
        private static List<MarkingProductExternalDataObject> ProcessUserMarkScanning(
            (IOrder order, IOperationService operationService, IViewManager viewManager) obj, 
            List<IOrderProductItem> beerItems)
        {
            var bottleList = IikoService.TryGetExternalData<List<MarkingProductExternalDataObject>>(obj.order, ExtDataKeyForMarkingProducts, obj.operationService) ?? new List<MarkingProductExternalDataObject>();
            if (beerItems.Any(x => x.Amount <= 1))
            {
                //Отображение окошка для пользователя, что необходимо всё проверить
                if (obj.viewManager != null)
                {
                    UiMark.ShowLanroVelItemsWpf(bottleList, obj.viewManager, obj.operationService, obj.order);
                }

                bottleList = IikoService.TryGetExternalData<List<MarkingProductExternalDataObject>>(obj.order, ExtDataKeyForMarkingProducts, obj.operationService) ?? new List<MarkingProductExternalDataObject>();
            }

            return bottleList;
        }

        private static bool IsBeerItemsContainNotMarkingOrNotValidatingProduct(List<IOrderProductItem> beerItems, List<MarkingProductExternalDataObject> bottleList)
        {
            // True if any line lacks a record, still has Amount above 1, or has a record whose
            // Count differs. The Cis and status conditions test every record, not only that
            // line's, so one record with an empty Cis, Forbidden or Unvalidated fails the check.
            // First cannot throw, since a line without a record already returned true. With no
            // lines the result is false.
            return beerItems.Any(x => !bottleList.Select(s => s.OrderItemId).Contains(x.Id)
                                      || x.Amount > 1
                                      || !bottleList.First(y => y.OrderItemId.Equals(x.Id)).Count.Equals(x.Amount)
                                      || bottleList.Any(y => string.IsNullOrEmpty(y.Cis))
                                      || bottleList.Any(y => y.MarkStatus == MarkStatus.Forbidden 
                                                             || y.MarkStatus == MarkStatus.Unvalidated));
        }

        private static void CheckFractAmountItems((IOrder order, IOperationService operationService, IViewManager viewManager) obj, List<IOrderProductItem> beerItems)
        {
            // A non-whole amount leaves a remainder, e.g. 0.5 % 1 = 0.5, while 2 % 1 = 0.
            var markingProductsFractAmount = beerItems.Where(x => x.Amount % 1 != 0).ToList();
            if (!markingProductsFractAmount.Any())
                return;
            
            PluginContext.Log.Info("В заказе имеются позиции с дробным количеством.");
            // Without a view manager, fractional amounts are only logged.
            if (obj.viewManager != null && ShowYesNoFractAmountItemsPopup(obj, markingProductsFractAmount))
            {
                throw new OperationCanceledException("Операция отменена.");
            }
        }

        private static bool ShowYesNoFractAmountItemsPopup((IOrder order, IOperationService operationService, IViewManager viewManager) obj, List<IOrderProductItem> markingProductsFractAmount)
        {
            // At most the first two product names are listed, keeping the popup short.
            return obj.viewManager.ShowYesNoPopup("Внимание", $"В заказе имеются маркированные позиции с дробным количеством: {string.Join(", ", markingProductsFractAmount.Take(2).Select(x => x.Product.Name))}. Отменить операцию для исправления?");
        }

        private static void CheckUnsplittedItems((IOrder order, IOperationService operationService, IViewManager viewManager) obj, List<IOrderProductItem> beerItems)
        {
            //Если при закрытии обнаружились пивные позиции с кол-вом больше 1 - считаем, что они неразделанные и выводим ошибку
            if (!beerItems.Any(x => x.Amount > 1))
                return;
            
            PluginContext.Log.Info("Найдена неразделанная позиция в списке маркированного товара. Необходимо обработать его еще раз");
            // Processing splits the lines before the cancel, so a repeated attempt sees
            // single-unit lines.
            ProcessingMarkingProducts(obj);
            throw new OperationCanceledException("Найдена неразделанная позиция в списке маркированного товара. Выполните операция повторно!");
        }

        private static void CheckCisAndGtinInBottles((IOrder order, IOperationService operationService, IViewManager viewManager) obj, List<MarkingProductExternalDataObject> bottleList)
        {
            //Если в наличии есть отсутствие кэша пивных позиций- считаем, что они неразделанные и выводим ошибку
            if (!bottleList.Any(x => x == null || string.IsNullOrEmpty(x.Cis) && string.IsNullOrEmpty(x.Gtin)))
                return;
            
            PluginContext.Log.Info("Найден null в списке маркированного товара. Необходимо обработать его еще раз");
            // Nulls are dropped and the list is stored again before reprocessing. Records with
            // empty Cis and Gtin are kept for the next scan.
            bottleList.RemoveAll(x => x == null);
            IikoService.TryAddOrderExternalData(ExtDataKeyForMarkingProducts, JsonConvert.SerializeObject(bottleList), false, obj.order, obj.operationService);
            ProcessingMarkingProducts(obj);
            throw new OperationCanceledException("Найдена необработанная позиция маркированного товара. Отсканируйте код маркировки еще раз!");
        }

        private static void RemoveBottlesFromOrder(
            (IOrder order, IOperationService operationService, IViewManager viewManager) obj,
            List<MarkingProductExternalDataObject> bottleList,
            List<IOrderProductItem> beerItems,
            Sentry sentry)
        {
            // The trigger compares records with marked lines, but removal compares them with all
            // non-deleted order items, so a record tied to a still-present unmarked line is kept.
            // Once triggered, the list is rewritten and a Sentry message is sent even if nothing
            // was removed.
            if (bottleList.Any(x => !beerItems.Select(s => s.Id).Contains(x.OrderItemId)))
            {
                // ToArray takes a snapshot, so removing from bottleList during the loop does not
                // break enumeration. Removals change the caller's list in place.
                foreach (var misc in bottleList.ToArray().Where(x => !obj.order.Items.Where(y => !y.Deleted).Select(s => s.Id).Contains(x.OrderItemId)))
                {
                    PluginContext.Log.Info($"Для удаления найден объект {misc.ProductName} - {misc.OrderItemId}");
                    sentry.SendDeleteBottleItemDataToSentry(misc);
                    if (bottleList.Contains(misc))
                    {
                        bottleList.Remove(misc);
                    }
                }

                //Переполучаем заказ по проблеме с ошибкой на оплату при длительной обработке
                obj.order = obj.operationService.GetOrderById(obj.order.Id);
                var externalDataJson = JsonConvert.SerializeObject(bottleList);
                IikoService.TryAddOrderExternalData(ExtDataKeyForMarkingProducts, externalDataJson, false, obj.order, obj.operationService);
                sentry.CaptureMessage("В заказе были найдены неудаленные кеги!",
                    BreadcrumbLevel.Info);
            }
        }

        private static void SendStartCheckBottlesDataToSentry(
            (IOrder order, IOperationService operationService, IViewManager viewManager) obj,
            Sentry sentry,
            List<IOrderProductItem> beerItems,
            List<MarkingProductExternalDataObject> bottleList)
        {
            sentry.SetOrderTags(obj.order);
            sentry.AddOrderBeerItemsToScope(beerItems);
            // An empty keg list is passed, so only marking records appear in the scope.
            sentry.AddMarkingProductsListToScope(new List<KegExternalDataObject>(), bottleList.ToList());
            var data = new Dictionary<string, string>
            {
                { "Number", obj.order.Number.ToString() },
                { "Id", obj.order.Id.ToString() },
                { "Items Count", obj.order.Items.Count.ToString() },
                { "Order sum", obj.order.ResultSum.ToString(CultureInfo.CurrentCulture) },
                { "ExtData", obj.operationService.TryGetOrderExternalDataByKey(obj.order, ExtDataKeyForMarkingProducts) }
            };
            // The breadcrumb holds the order number, id, item count, sum in the current culture
            // and the raw stored JSON for the key.
            sentry.AddBreadcrumb(data, "Start CheckBottlesInOrder", BreadcrumbType.Default, BreadcrumbCategory.Log, BreadcrumbLevel.Info);
        }

        private static bool TryGetBottleAndBeerItems(
            (IOrder order, IOperationService operationService, IViewManager viewManager) obj,
            out List<MarkingProductExternalDataObject> bottleList,
            out List<IOrderProductItem> beerItems)
        {
            // Records are read using the order as passed in, and lines from the re-read order. obj
            // is a by-value tuple, so the refreshed order does not reach the caller's obj.
            bottleList = IikoService.TryGetExternalData<List<MarkingProductExternalDataObject>>(obj.order, ExtDataKeyForMarkingProducts, obj.operationService) ?? new List<MarkingProductExternalDataObject>();
            //Переполучаем заказ по проблеме с ошибкой на оплату при длительной обработке
            obj.order = obj.operationService.GetOrderById(obj.order.Id);
            //Получение всех единиц маркированного товара
            beerItems = obj.order.Items
                .OfType<IOrderProductItem>()
                .Where(x => !x.Deleted &&
                            LanroVelHandler.ProductData.MarkingProducts
                                .Select(y => y.Id).Contains(x.Product.Id)).ToList();
            // False only when there are neither marked lines nor records, which ends the caller's
            // check early.
            return beerItems.Any() || bottleList.Any();
        }

        /// <summary>
        /// Opens the scanning window for one record. An exception whose message is the close text
        /// means the user closed the window; the record is stored as is and returned with a prompt
        /// to scan later. The not-processed message is shown for 30 seconds and rethrown, and any
        /// other exception is logged and rethrown.
        /// </summary>
        public static MarkingProductExternalDataObject ProcessorLanroVelBeerBottle(MarkingProductExternalDataObject itemMarkInfo,IOrder order, IOperationService os, bool isFromButton)
        {
            try
            {
                UiMark.ShowScanningWpf(itemMarkInfo, order,os);
                // The null check runs after the window call, so ShowScanningWpf receives a null
                // record before this message is thrown.
                if (itemMarkInfo == null)
                    throw new Exception("Только что добавленная позиция была не обработана. Удалите ее и добавьте заново");
                return itemMarkInfo;
            }
            catch (Exception e)
            {
                var message = e.Message;
                if (message ==
                    "Только что добавленная позиция была не обработана. Удалите ее и добавьте заново")
                {
                    os.AddErrorMessage(message, "SoldaFen",
                        TimeSpan.FromSeconds(30));
                    throw;
                }
                if (message != "Закрыть")
                {
                    PluginContext.Log.Error($"{e}");
                    throw;
                }
                // The record is saved unchanged so the line stays listed for scanning later from
                // the menu.
                IikoService.AddOrUpdateOrderMarkInfo(order, itemMarkInfo, os);
                PluginContext.Log.Error("Пользователь закрыл окно сканирования кода маркировки.");
                os.AddErrorMessage($"Необходимо отсканировать код маркировки для {itemMarkInfo?.ProductName} в меню \"LanroVel: Маркированные товары\"", "LanroVel", TimeSpan.FromSeconds(15));
                return itemMarkInfo;

            }
        }
    }
}
