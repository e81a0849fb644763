/*
 * Static helpers that the plugin's Front API event handlers call to read and write order state and
 * to run hard-alcohol, keg and marking steps. A value stored in order external data is split into
 * 31,000-character chunks under the keys key, key_1, key_2 and so on, linked by a <CONTINUE>
 * marker. On read the chunks are joined again, deserialized from JSON and stripped of null
 * entries, and the beer and marking helpers build on this pair. Payment-screen, bill and cheque
 * hooks run the keg and marking checks and turn any failure into OperationCanceledException.
 * Hard-alcohol close, refund and delete paths keep static lists of order ids, so an order whose
 * send succeeded is not sent again. Shared locks serialize Front API edits and refund work.
 */
using JetBrains.Annotations;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Reactive.Subjects;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Xml.Linq;
using FuzzySharp;
using Get.Front.SoldaFen.ApiClients.CrptApiClient.DTOs;
using Get.Front.SoldaFen.ApiClients.LanroVelApiClient;
using Get.Front.SoldaFen.ApiClients.LanroVelApiClient.DTOs;
using Get.Front.SoldaFen.ApiClients.Helpers;
using Get.Front.SoldaFen.ApiClients.TsPiotApiClient.DTOs;
using Get.Front.SoldaFen.ApiClients.TsPiotApiClient.Helpers;
using Get.Front.SoldaFen.Draft.Helpers;
using Get.Front.SoldaFen.HardAlco;
using Get.Front.SoldaFen.HardAlco.Helpers;
using Get.Front.SoldaFen.Marking.Helpers;
using Get.Front.SoldaFen.Services.IikoServices.Enums;
using Get.Front.SoldaFen.Services.IikoServices.Helper;
using Get.Front.SoldaFen.Services.IikoServices.Models;
using Get.Front.SoldaFen.Services.IntegrationServices.Plugins;
using Get.Front.SoldaFen.UI;
using Get.Front.SoldaFen.UI.Bottle;
using LiteDB;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.UI;
using ButtonWidth = Resto.Front.Api.UI.ButtonWidth;
using Resto.Front.Api.OperationContexts;
using MarkingProduct = Get.Front.SoldaFen.ApiClients.LanroVelApiClient.DTOs.MarkingProduct;
using Settings = Get.Front.SoldaFen.Properties.Settings;
using Task = System.Threading.Tasks.Task;

namespace Get.Front.SoldaFen.Services.IikoServices
{
    /// <summary>
    /// Набор вспомогательных методов
    /// </summary>
    [UsedImplicitly]
    public static class IikoService
    {
        /// <summary>
        /// Serializes this class's calls into the Front API. ChangeProductPrice holds it for all
        /// its attempts, TryGetExternalData holds it for each chunk read, and
        /// TryAddOrderExternalData holds it for a whole chunked write. A multi-chunk write is
        /// therefore submitted while no other locked read or write from this class is running.
        /// </summary>
        private static readonly object Locker = new object();
        private static readonly object MetricsLocker = new object();
        /// <summary>
        /// The credentials the plugin authenticated with at start-up. Every SubmitChanges in this
        /// class reuses them.
        /// </summary>
        private static ICredentials Credentials => LanroVelHandler.Credentials;

        /// <summary>
        /// Ids that OrderHardAlcoClosed treats as refunded and skips. OrderHardAlcoRefund removes
        /// an id from it before requesting the cancellation, so a close event for that order after
        /// the refund passes this check.
        /// </summary>
        public static readonly List<Guid> RefundedOrder = new();
        /// <summary>
        /// Ids for which OrderHardAlcoRefund completed without an exception. It is checked first
        /// under RefundOrderLocker, so a repeated refund event for the same order returns without
        /// calling the API.
        /// </summary>
        private static readonly List<Guid> HardAlcoSendedRefundedOrder = new();
        private static readonly List<Guid> SendedOrderMetrics = new();
        private static readonly List<Guid> BeerSendedOrders = new();
        /// <summary>
        /// Ids whose close request CloseHardAlcoOrder reported as successful. OrderHardAlcoClosed
        /// returns early for these ids. A failed send leaves the id out, so the next close event
        /// for that order tries again.
        /// </summary>
        private static readonly List<Guid> HardAlcoSendedOrders = new();
        /// <summary>
        /// Held by OrderHardAlcoRefund and DeleteEgaIsItemsWhenOrderDeleted, so refund sends and
        /// deletion sends for hard alcohol never run at the same time.
        /// </summary>
        private static readonly object RefundOrderLocker = new object();
        /// <summary>
        /// Held only by AddOrUpdateOrderMarkInfo. Two concurrent calls of that method therefore
        /// cannot both read the same stored list and overwrite each other's entry.
        /// </summary>
        private static object _updateLock = new object();

        /// <summary>
        /// Change the price of an order product
        /// </summary>
        public static bool ChangeProductPrice(decimal price, IOrderProductItem orderProduct, IOrder order, IOperationService operationService = null)
        {
            operationService ??= PluginContext.Operations;

            // A null item returns false before any edit session is created.
            if (orderProduct == null)
            {
                return false;
            }

            // A zero price is rejected as well, so this method cannot set a price of zero.
            if (price == decimal.Zero)
            {
                return false;
            }

            // The lock spans every attempt. Other locked work from this class waits until the
            // price is set or until the third failure has been logged.
            lock (Locker)
            {
                var attempt = 0;
                do
                {
                    try
                    {
                        // Each attempt gets a fresh edit session, so a session from a failed
                        // submit is never reused.
                        var editSession = operationService.CreateEditSession();

                        editSession.SetOpenPrice(price,
                            orderProduct,
                            order);

                        // When SetOpenPrice leaves nothing to submit, the method still returns
                        // true.
                        if (editSession.HasChanges)
                        {
                            operationService.SubmitChanges(editSession, Credentials);
                        }

                        return true;
                    }
                    catch (Exception e)
                    {
                        // The first and second failures loop again. The third failure logs the
                        // product name and item id and returns false.
                        attempt++;
                        if (attempt >= 3)
                        {
                            PluginContext.Log.Error($"Ошибка при изменении цены для продукта {orderProduct.Product.Name} ({orderProduct.Id}): {e.Message}", e);
                            return false;
                        }
                    }
                } while (attempt < 3);



                return false;
            }

        }

        // Static Methods
        /// <summary>
        /// Get LanroVel External Data
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="order"></param>
        /// <returns></returns>
        /// <remarks>В Resto существует ограничение на длину данных внешнего источника. Данный метод читает такие данные целиком</remarks>
        public static T TryGetExternalData<T>(this IOrder order, string key, IOperationService os = null)
        {
            os ??= PluginContext.Operations; // получаем operationService из контекста плагина, если вдруг он не был передан через аргементы метода

            // A null order or an empty key returns default(T), which is null for the list types
            // the callers use. Callers substitute an empty list with ??.
            if (order == null || string.IsNullOrEmpty(key))
            {
                return default;
            }

            var stringBuilder = new StringBuilder();

            // count numbers the continuation keys. The first read uses key itself, and the later
            // reads use key_1, key_2 and so on, the same names that TryAddOrderExternalData
            // writes.
            var count = 0;
            var currentKey = key;
            // Читаем данные от 0..N
            while (true)
            {
                string data = null;

                var attempt = 0;
                var parsedSuccess = false;

                // attempt is compared before it is incremented, so each chunk is tried at most
                // three times. Attempt 0 fails and the loop continues, attempt 1 fails and it
                // continues, and attempt 2 fails and returns default.
                do
                {
                    try
                    {
                        lock (Locker)
                        {
                            data = os.TryGetOrderExternalDataByKey(order, currentKey);
                        }

                        // A missing or empty chunk ends the whole read with default, even when
                        // earlier chunks were read. A broken chain yields nothing rather than
                        // partial JSON.
                        if (string.IsNullOrEmpty(data))
                        {
                            return default;
                        }

                        parsedSuccess = true;
                        break;
                    }
                    catch (Exception e)
                    {
                        PluginContext.Log.Error("Ошибка при попытке получения данных: " + e.Message);

                        if (attempt == 2)
                        {
                            return default;
                        }
                    }
                } while (attempt++ < 2);

                if (!parsedSuccess)
                {
                    return default;
                }

                // Example: a stored 70,000-character value ends with the marker under "key" and
                // "key_1" but not under "key_2". The three reads are concatenated with the markers
                // removed, and the loop stops after the third.
                if (data != null && data.EndsWith("<CONTINUE>"))
                {
                    stringBuilder.Append(data.Replace("<CONTINUE>", string.Empty));
                    currentKey = $"{key}_{++count}";

                    continue;
                }
                else
                {
                    stringBuilder.Append(data);
                }

                break;

            }

            // The flag is static, so it is switched off only around deserialization and restored
            // in finally. Any other code that reads it during that window also sees it switched
            // off.
            AspectControl.DisableNotifyPropertyChangedAspect = true;
            
            T resultdata;
            try
            {
                // An empty builder gives default without calling JsonConvert. A deserialization
                // exception is not caught here and propagates to the caller.
                resultdata = stringBuilder.Length > 0 ? JsonConvert.DeserializeObject<T>(stringBuilder.ToString()) : default;
            }
            finally
            {
                // Also when the stored data is not valid JSON.
                AspectControl.DisableNotifyPropertyChangedAspect = false;
            }
            
            // Remove all nulls in the collection so we don't need to make a freaking loop to check for nulls any time
            return FilterNullsFromCollections(resultdata);
        }

        /// <summary>
        /// Helper for the <see cref="TryGetExternalData{T}"/> method. Filters any collections from nulls.
        /// </summary>
        private static T FilterNullsFromCollections<T>(T obj)
        {
            // Cleans the deserialized object in place and returns the same reference. Only a
            // top-level IList or IDictionary is handled, and objects inside the elements are not
            // visited.
            switch (obj)
            {
                case IList list:
                    {
                        // The loop walks backwards so that RemoveAt does not shift indexes still
                        // to be visited. Example: [a, null, null, b] removes index 2, then index
                        // 1, and leaves [a, b].
                        for (var i = list.Count - 1; i >= 0; --i)
                            if (list[i] == null)
                                list.RemoveAt(i);

                        return obj;
                    }

                case IDictionary dict:
                    {
                        // Keys are collected during enumeration and removed afterwards, because
                        // changing a dictionary inside its own foreach throws.
                        List<object> removals = null;
                        foreach (DictionaryEntry entry in dict)
                        {
                            if (entry.Key == null || entry.Value == null)
                            {
                                removals ??= new List<object>();
                                removals.Add(entry.Key);
                                continue;
                            }

                            // A list stored as a dictionary value is cleaned one level deep with
                            // the same backwards pass. The entry itself is kept.
                            if (entry.Value is IList innerList)
                            {
                                for (var j = innerList.Count - 1; j >= 0; --j)
                                    if (innerList[j] == null)
                                        innerList.RemoveAt(j);
                            }
                        }

                        if (removals != null)
                            foreach (var removal in removals)
                                dict.Remove(removal);

                        return obj;
                    }
            }

            return obj;
        }

        /// <summary>
        /// Add Order External Data
        /// </summary>
        /// <param name="key">the key</param>
        /// <param name="data">the data</param>
        /// <param name="isPublic">dont know</param>
        /// <param name="order">the order</param>
        /// <param name="os">the operation service</param>
        /// <remarks>В Resto существует ограничение на длину данных внешнего источника. Данный метод записывает данные с разбивкой</remarks>
        public static void TryAddOrderExternalData(string key, string data, bool isPublic, IOrder order, IOperationService os = null)
        {
            os ??= PluginContext.Operations; // получаем operationService из контекста плагина, если вдруг он не был передан через аргументы метода
            
            // A null order or an empty key writes nothing. data itself is not checked before its
            // length is used.
            if (order == null || string.IsNullOrEmpty(key))
            {
                return;
            }

            // The lock is held across all retries, so every chunk of one value is written before
            // any other locked read or write from this class proceeds.
            lock (Locker)
            {
                var criticalAttempts = 0;
                do // начинаем цикл для повторной попытки при возникновении ошибки
                {

                    // Записываем данные кусками по 31 000 символов
                    try
                    {
                        // Each chunk holds at most 31,000 characters plus the marker. All chunks
                        // go into one edit session and are submitted together.
                        var chunkLength = 31000d;
                        var currentKey = key;
                        var offset = 0;

                        var editSession = os.CreateEditSession();

                        // With empty data no item is added, HasChanges stays false and nothing is
                        // submitted.
                        while (offset < data.Length)
                        {
                            var end = Math.Min(offset + (int)chunkLength, data.Length);

                            var chunk = data.Substring(offset, end - offset);

                            // Only chunks followed by more data carry the marker. This is how
                            // TryGetExternalData knows whether to read the next key.
                            if (end < data.Length)
                            {
                                chunk += "<CONTINUE>";
                            }

                            var externalDataItem = new ExternalDataItem(chunk, isPublic);

                            editSession.AddOrderExternalData(currentKey, externalDataItem, order);

                            // Key trace: after the first chunk offset is 0, so the next key is
                            // key_1. After the second chunk offset is 31,000, so the next key is
                            // key_2.
                            currentKey = $"{key}_{(offset / (int)chunkLength) + 1}";
                            offset = end;
                        }

                        if (editSession.HasChanges)
                        {
                            os.SubmitChanges(editSession, Credentials);
                        }

                        // A successful submit, or a session with no changes, leaves the retry
                        // loop.
                        break;
                    }
                    catch (Resto.Front.Api.Exceptions.ConstraintViolationException cve)
                    {
                        // A constraint violation counts as an attempt. If the message reports a
                        // guest-count mismatch on a banquet order whose reserve disagrees, the
                        // reserve is set to the order's estimated count and the write is retried.
                        // A non-banquet order with that message only logs an error. Any other
                        // constraint message is retried without logging until the attempts run
                        // out.
                        criticalAttempts++;
                        if (cve.Message.Contains("Use ChangeEstimatedOrderGuestsCount and ChangeReserveGuestsCount methods make them equal."))
                        {
                            if (order.IsBanquetOrder)
                            {
                                var reserve = os.GetReserveById(order.ReserveId ?? Guid.Empty);
                                if (reserve != null && reserve.GuestsCount != order.EstimatedGuestsCount)
                                {
                                    PluginContext.Log.Warn(
                                        $"Ошибка сохранения данных для заказа - {order.Number}({order.Id}). " +
                                        "В заказе и резерве разное количество гостей. Попытка изменить количество гостей в резерве");

                                    os.ChangeReserveGuestsCount(order.EstimatedGuestsCount, reserve, LanroVelHandler.Credentials);
                                }
                            }
                            else
                            {
                                PluginContext.Log.Error($"Ошибка сохранения данных для заказа - {order.Number}({order.Id}). Ошибка: {cve.Message}");
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // The third failure of any other kind logs the key and stops. Earlier
                        // failures reload the order by id before the next try.
                        criticalAttempts++;
                        if (criticalAttempts >= 3)
                        {
                            PluginContext.Log.Error($"Ошибка при сохранении данных для ключа #{key}: {e.Message}", e);

                            break;
                        }

                        // Обновляем заказ после каждой попытки
                        order = os.GetOrderById(order.Id);
                    }
                } while (criticalAttempts < 3);
            }
        }



        /// <summary>
        /// Handles the event when the DropButton is pressed
        /// </summary>
        /// <param name="tuple">Tuple of the order, operation service, and view manager</param>
        public static void DraftOrderButtonPressed((IOrder order, IOperationService operationService, IViewManager viewManager) tuple)
        {
            // Beer processing runs first, before the IsChangedByPlugin window opens. The keg list
            // shown in the window is read only after that call returns.
            DraftHelper.ProcessingBeerProducts(tuple);

            // To prevent unwanted event triggering on OrderChangedevent
            LanroVelHandler.IsChangedByPlugin = true;

            try
            {
                var operationService = tuple.operationService;
                // The window receives the re-read order. The keg list is read through the passed
                // order instance from the "LanroVel_Draft" key. Missing data gives an empty list,
                // and the window is still shown.
                var order = operationService.TryGetOrderById(tuple.order.Id);
                var viewManager = tuple.viewManager;

                var kegExternalDataObjects = TryGetExternalData<List<KegExternalDataObject>>(tuple.order, "LanroVel_Draft", tuple.operationService)
                                             ?? new List<KegExternalDataObject>();

                PluginContext.Log.Info("Пивные позиции в заказе для отображения в окне " + JsonConvert.SerializeObject(kegExternalDataObjects));

                Ui.ShowLanroVelItemsWPF(kegExternalDataObjects, viewManager, operationService, order);
            }
            finally
            {
                // The flag is reset even if the window throws, so later order-change events are
                // handled again.
                LanroVelHandler.IsChangedByPlugin = false;
            }
        }

        /// <summary>
        /// Handles the event when the <see cref="LanroVelHandler.MarkingProductButton"/> is pressed
        /// </summary>
        /// <param name="tuple">Tuple of the order, operation service, and view manager</param>
        public static void MarkingProductOrderButtonPressed((IOrder order, IOperationService operationService, IViewManager viewManager) tuple)
        {

            // Marking processing runs before the flag is set. The list is then read from the
            // re-read order under "LanroVel_MarkingProducts" through the plugin's default
            // operation service.
            MarkingHelper.ProcessingMarkingProducts(tuple);

            // To prevent unwanted event triggering on OrderChangedevent
            LanroVelHandler.IsChangedByPlugin = true;

            try
            {
                var operationService = tuple.operationService;
                var order = operationService.TryGetOrderById(tuple.order.Id);
                var viewManager = tuple.viewManager;

                var bottleItems = TryGetExternalData<List<MarkingProductExternalDataObject>>(order, "LanroVel_MarkingProducts")
                                  ?? new List<MarkingProductExternalDataObject>();

                PluginContext.Log.Info("Для отображения маркированного товара в окне найдены позиции " +
                    JsonConvert.SerializeObject(bottleItems));

                UiMark.ShowLanroVelItemsWpf(bottleItems, viewManager, operationService, order);
            }
            finally
            {
                LanroVelHandler.IsChangedByPlugin = false;
            }
        }

        /// <summary>
        /// Возврат крепкого алкоголя
        /// </summary>
        public static void OrderHardAlcoRefund(IOrder order)
        {
            // The refund runs under RefundOrderLocker, so it never overlaps a deletion send or
            // another refund.
            lock (RefundOrderLocker)
            {
                var orderError = false;
                try
                {
                    // An order already sent here is skipped on later calls; a failed one is sent
                    // again.
                    if (HardAlcoSendedRefundedOrder.Contains(order.Id))
                    {
                        return;
                    }

                    // Taking the id out of RefundedOrder means OrderHardAlcoClosed no longer skips
                    // this order on that ground.
                    RefundedOrder.Remove(order.Id);

                    // A cancellation is requested only when the order still has stamp information.
                    // Only a true result shows the 15-second notice. A false result is not logged,
                    // and the id is still recorded in finally.
                    if (HardAlcoHelper.GetActualStampsInfo(order).Count != 0)
                    {
                        if (SoldaFenPlugin.LanroVelApiClientInstance.CancelHardAlcoOrder(order.Id.ToString()))
                        {
                            PluginContext.Operations.AddNotificationMessage(
                              $"Возврат по заказу #{order.Number} был успешно отправлен", "LanroVel", TimeSpan.FromSeconds(15));
                        }
                    }
                    
                    return;
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Info($"{ex}");

                    orderError = true;
                    return;
                }
                finally
                {
                    // The id is added only when no exception was thrown.
                    if (!orderError)
                    {
                        HardAlcoSendedRefundedOrder.Add(order.Id);
                    }
                }
            }
        }
        /// <summary>
        /// Занулить все при удалении заказа
        /// </summary>
        /// <param name="order"> заказ</param>
        internal static void DeleteEgaIsItemsWhenOrderDeleted(IOrder order)
        {
            lock (RefundOrderLocker)
            {
                try
                {
                    // The result is keyed by order id. When there is no entry, items stays null
                    // and nothing is sent.
                    HardAlcoHandling.GetActualAlcoProducts(order).TryGetValue(order.Id, out var items);
                    if (items != null && items.Any())
                    {
                        PluginContext.Log.Info($"Удаление всех позиций ЕГАИС из заказа #{order.Number} ({order.Id}) в связи с его удалением.");
                        // Each item is sent with the Delete method. An exception on one item stops
                        // the remaining items and is logged below.
                        items.ForEach(s =>
                        {
                            HardAlcoHelper.ValidateItem(order, s, HttpMethod.Delete);
                        });
                    }
                }
                catch (Exception e)
                {

                    PluginContext.Log.Error($"При отправке информации об удаление позиций крепкого алкоголя произошла ошибка {e}");
                }
            }
        }

        /// <summary>
        /// Занулинаем изначаьный заказ при разделении по разным фискальным регистраторам
        /// </summary>
        /// <param name="order">класс заказа</param>
        internal static void DeleteEgaIsItemsOnOrderSplit(IOrder order)
        {
            // Unlike deletion, this path takes no lock. It sends a Delete for each stamp entry of
            // the order.
            try
            {
                var actualStampsInfo = HardAlcoHelper.GetActualStampsInfo(order);
                if (actualStampsInfo != null && actualStampsInfo.Any())
                {
                    PluginContext.Log.Info($"Удаление всех позиций ЕГАИС из заказа #{order.Number} ({order.Id}) в связи с его разделением по фискальным регистраторам.");
                    actualStampsInfo.ForEach(s =>
                    {
                        HardAlcoHelper.ValidateItem(order, s, HttpMethod.Delete);
                    });
                }
            }
            catch (Exception e)
            {

                PluginContext.Log.Error($"При отправке информации об удаление позиций крепкого алкоголя произошла ошибка {e}");
            }

        }
        /// <summary>
        /// Dev method - work with GTIN
        /// </summary>
        public static void WorkWithGtin((IViewManager viewManager, IReceiptPrinter receiptPrinter) obj)
        {
            var viewManager = obj.viewManager;

            var terminal = PluginContext.Operations.GetHostTerminal();
            // With no stored record a new TerminalData is created for this terminal. It is
            // persisted only once a choice is made.
            var terminalData = SoldaFenPlugin.TerminalStorageService.GetById(terminal.Id) ?? new TerminalData(terminal.Id);

            var data = new List<string> { "Включить", "Выключить" };

            var answer = -1;
            // The chooser reopens after each choice so the shown status stays current. Closing it
            // returns -1 and ends the loop.
            do
            {
                answer = viewManager.ShowChooserPopup("Автосохранение GTIN на сервер\n" +
                                       $"Статус: {(terminalData.AutosaveGtinEnabled ? "Включено" : "Выключено")}",
                    data);

                if (answer != -1)
                {
                    // Index 0 enables and index 1 disables. The value is written to terminal
                    // storage and mirrored into the static SoldaFenPlugin flag.
                    terminalData.AutosaveGtinEnabled = answer == 0;
                    SoldaFenPlugin.AutosaveGtinEnabled = terminalData.AutosaveGtinEnabled;
                    SoldaFenPlugin.TerminalStorageService.AddOrUpdate(terminalData);

                    PluginContext.Log.Info($"Автосохранение GTIN {(answer == 0 ? "Включено" : "Выключено")}");
                    PluginContext.Operations.AddNotificationMessage($@"LanroVel: Автосохранение GTIN {(answer == 0 ? "включено" : "выключено")}", "LanroVel", TimeSpan.FromSeconds(3));
                }
            } while (answer != -1);
        }

        /// <summary>
        /// Dev method
        /// </summary>
        public static void WorkWithPackages((IViewManager viewManager, IReceiptPrinter receiptPrinter) obj)
        {
            var viewManager = obj.viewManager;

            var terminal = PluginContext.Operations.GetHostTerminal();
            // Same flow as WorkWithGtin, but for the package volume calculation flag.
            var terminalData = SoldaFenPlugin.TerminalStorageService.GetById(terminal.Id) ?? new TerminalData(terminal.Id);

            var data = new List<string> { "Включить", "Выключить" };

            var answer = -1;
            do
            {
                answer = viewManager.ShowChooserPopup("Расчет объема для фасованных товаров\n" +
                                       $"Статус: {(terminalData.WorkWithPackagesEnabled ? "Включен" : "Выключен")}",
                    data);

                if (answer != -1)
                {
                    // Index 0 enables and index 1 disables. The stored record and the static flag
                    // are updated together.
                    terminalData.WorkWithPackagesEnabled = answer == 0;
                    SoldaFenPlugin.WorkWithPackagesEnabled = terminalData.WorkWithPackagesEnabled;
                    SoldaFenPlugin.TerminalStorageService.AddOrUpdate(terminalData);

                    PluginContext.Log.Info($"Расчет объема для фасованных товаров {(answer == 0 ? "Включен" : "Выключен")}");
                    PluginContext.Operations.AddNotificationMessage($"LanroVel: Расчет объема для фасованных товаров {(answer == 0 ? "включен" : "выключен")}", "LanroVel", TimeSpan.FromSeconds(3));
                }
            } while (answer != -1);
        }

        /// <summary>
        /// Получение значения по селектору у <see cref="TerminalData"/>
        /// </summary>
        /// <param name="selector">Селектор</param>
        /// <typeparam name="T">Тип возвращаемого результата из селектора</typeparam>
        /// <returns></returns>
        public static T GetValueFromTerminalData<T>(Func<TerminalData, T> selector)
        {
            var terminal = PluginContext.Operations.GetHostTerminal();
            // When no record is stored, the selector sees a fresh default TerminalData. Nothing is
            // saved here.
            var terminalData = SoldaFenPlugin.TerminalStorageService.GetById(terminal.Id) ?? new TerminalData(terminal.Id);

            return selector(terminalData);
        }

        /// <summary>
        /// Inserts a space before every group after the first. Example: "A1B2C3" with 2 gives "A1
        /// B2 C3", with no trailing space because a space is added only when another character
        /// follows.
        /// </summary>
        private static string SplitStr(string str, int maxSymbols)
        {
            var strBuilder = new StringBuilder();

            var counter = 0;
            foreach (var symb in str)
            {
                // вставляем пробел после желаемого количества символов(дигитов)
                if (counter == maxSymbols)
                {
                    strBuilder.Append(" ");
                    counter = 0;
                }

                strBuilder.Append(symb);
                counter++;
            }

            return strBuilder.ToString();
        }

        public static void PrintEgaisQr(CacheResponse response)
        {
            // A null response or an empty Url prints nothing.
            if (response == null)
            {
                return;
            }

            if (string.IsNullOrEmpty(response.Url))
            {
                return;
            }

            try
            {
                var printer = PluginContext.Operations.TryGetReceiptChequePrinter();

                var document = new XElement("doc");
                var newlineElement = new XElement("np");

                // The document holds three centered lines: a medium QR code of the URL, the URL as
                // text, and the upper-cased sign in pairs. Example: a sign of "ab12cd" prints as
                // "AB 12 CD".
                var qrElement = new XElement("center", new XElement(
                    "qrcode",
                    new XAttribute("size", "medium"),
                    new XAttribute("correction", "medium"),
                    response.Url ?? ""));

                var urlElement = new XElement("center", response.Url);

                var signQrElement = new XElement("center", SplitStr(response.Sign.ToUpper(), 2));

                document.Add(qrElement, urlElement, signQrElement);

                // The document is built before the printer check. With no receipt printer only a
                // warning is logged.
                if (printer != null)
                {
                    PluginContext.Log.Info("Печать QR-кода для крепкого алкоголя в чек");
                    PluginContext.Operations.Print(printer, document);
                }
                else
                {
                    PluginContext.Log.Warn("НЕ УДАЛОСЬ ПОЛУЧИТЬ ПРИНТЕР КВИТАНЦИЙ");
                }
            }
            catch (Exception e)
            {
                // Any failure, including one while building the document, is logged and not
                // rethrown, so printing never interrupts the caller.
                PluginContext.Log.Error(e.Message, e);
            }
        }

        public static void NavigatingToPaymentScreen((IOrder order, IPointOfSale pointOfSale, IOperationService operationService, IViewManager viewManager, INavigatingToPaymentScreenOperationContext context) obj)
        {
            try
            {
                if (obj.order == null)
                {
                    return;
                }

                // Checks run only for the order the plugin is currently editing. Any other order
                // reaches the payment screen without checks.
                if (SoldaFenPlugin.CurrentEditedOrderId == obj.order.Id)
                {
                    PluginContext.Log.Info($"Переход на экран оплаты для заказа {obj.order.Number}");

                    // Delivery orders get only the delivery marking check. Other orders get the
                    // marking check and then the keg check.
                    if (obj.order is IDeliveryOrder)
                    {
                        MarkingHelper.CheckMarkingProductsInDeliveryOrder((obj.order, obj.operationService, obj.viewManager));
                    }
                    else
                    {
                        MarkingHelper.CheckMarkingProductsInOrder((obj.order, obj.operationService, obj.viewManager));
                        DraftHelper.CheckKegsInOrder((obj.order, obj.operationService, obj.viewManager));
                    }
                }
            }
            catch (Exception e)
            {
                //Ик может отменить пречек, если вернуть любой эсэксепшн, так что возвращаем OperationCanceledException
                PluginContext.Log.Error($"{e}");
                // The full exception is logged first. Only its message travels on in the new
                // exception.
                e = new OperationCanceledException(e.Message);

                throw e;
            }
        }

        /// <summary>
        /// Before pre cheke - действия перед печатью пречека
        /// </summary>
        public static void BeforeOrderBill((IOrder order, IUser user, IOperationService service, IViewManager viewManager) obj)
        {
            try
            {
                if (obj.order == null)
                {
                    return;
                }

                // Delivery orders skip the bill checks entirely.
                if (obj.order is IDeliveryOrder)
                {
                    return;
                }

                PluginContext.Log.Info($"Изменение статуса заказа {obj.order.Number} на Bill");

                // Kegs are checked before marking. An exception from the keg check means the
                // marking check does not run.
                DraftHelper.CheckKegsInOrder((obj.order, obj.service, obj.viewManager));
                MarkingHelper.CheckMarkingProductsForBill((obj.order, obj.service, obj.viewManager));
            }
            catch (Exception e)
            {
                // With no view manager the error cannot be shown on screen, so it is sent as an
                // external warning before the cancellation is thrown.
                if (obj.viewManager == null)
                {
                    ExternalOperations.SendExternalMessage(e.Message, ExternalOperations.MessageType.warn);
                }

                //Ик может отменить выделение чеков, если вернуть любой эсэксепшн, так что возвращаем OperationCanceledException
                e = new OperationCanceledException(e.Message);

                throw e;
            }
        }

        /// <summary>
        /// Before do cheque - действия перед печатью чека (после оплаты в ИК Сервер)
        /// </summary>
        public static void BeforeDoCheque((IOrder order, IReadOnlyCollection<IPaymentItem> payments, IOperationService service, IViewManager viewManager) tuple)
        {
            try
            {
                if (tuple.order == null)
                {
                    return;
                }

                // Delivery orders are skipped here as well.
                if (tuple.order is IDeliveryOrder)
                {
                    return;
                }

                PluginContext.Log.Info($"Печать чека по заказу {tuple.order.Number}");

                // The cheque path runs the same keg check as the bill path, but the marking check
                // used is CheckMarkingProductsInOrder rather than the bill variant.
                DraftHelper.CheckKegsInOrder((tuple.order, tuple.service, tuple.viewManager));
                MarkingHelper.CheckMarkingProductsInOrder((tuple.order, tuple.service, tuple.viewManager));

            }
            catch (Exception e)
            {
                //Ик может отменить пречек, если вернуть любой эсэксепшн, так что возвращаем OperationCanceledException
                if (tuple.viewManager == null)
                {
                    ExternalOperations.SendExternalMessage(e.Message, ExternalOperations.MessageType.warn);
                }

                //Ик может отменить печать чека, если вернуть любой эсэксепшн, так что возвращаем OperationCanceledException
                e = new OperationCanceledException(e.Message);

                throw e;
            }
        }

        /// <summary>
        /// Check order to send info for HardAlco
        /// </summary>
        /// <param name="order">Order stub</param>
        public static void OrderHardAlcoClosed(IOrder order)
        {

            try
            {
                // Guard order: delivery orders, null, orders that can no longer be fetched,
                // refunded ids and already-sent ids all return before anything is sent.
                if (order is IDeliveryOrder)
                {
                    return;
                }

                if (order == null)
                {
                    return; // Если почему-то ордер будет нулл, смысла его обрабатывать нет
                } //заказ закрывается

                if (PluginContext.Operations.TryGetOrderById(order.Id) == null)
                {
                    return;
                } // проверка что из-за параллелизма заказ не удалился еще до отправки 

                if (RefundedOrder.Contains(order.Id))
                {
                    return;
                }
                if (HardAlcoSendedOrders.Contains(order.Id))
                {
                    return;
                }

                // The id is cleared from ProcessedOrderId before sending.
                if (SoldaFenPlugin.ProcessedOrderId.Contains(order.Id))
                {
                    SoldaFenPlugin.ProcessedOrderId.Remove(order.Id);
                }

                try
                {
                    // The order is re-read so that the current stamp information is used. No
                    // stamps means nothing to send, and the finally block below still runs.
                    order = PluginContext.Operations.TryGetOrderById(order.Id);
                    var orderInfo = HardAlcoHelper.GetActualStampsInfo(order);
                    
                    if (order == null || orderInfo.Count == 0)
                    {
                        return;
                    }

                    // Fiscalization is requested only when it is not already queued for this
                    // order, using the order's last fiscal cheque number or the default when there
                    // is none.
                    if (!ChequeTaskHelper.FiscalizeHardAlcoOrderIds.Contains(order.Id))
                    {
                        ChequeTaskHelper.FiscalizeHardAlcoOrder(order.Id, order.FiscalChequeNumbers.LastOrDefault());
                    }

                    orderInfo = orderInfo.Where(i => i != null)
                                         .ToList();

                    var closeOrderRequest = new LanroVelClosedOrderInfo(order, orderInfo, order.IsBanquetOrder);
                    // Item1 of the result is the success flag. On failure a 20-second error is
                    // shown and a warning logged. The id is not recorded, so a later close event
                    // retries.
                    if (!SoldaFenPlugin.LanroVelApiClientInstance.CloseHardAlcoOrder(order.Id.ToString()).Item1)
                    {
                        PluginContext.Operations.AddErrorMessage($"Информация по заказу: {order.Number} не была отправлена", "LanroVel Plugin", TimeSpan.FromSeconds(20));

                        PluginContext.Log.Warn($"Информация по заказу: {order.Number} не была отправлена.");
                    }
                    else
                    {
                        // On success the id is recorded to block resending and removed from the
                        // pending fiscalization set.
                        HardAlcoSendedOrders.Add(order.Id);
                        if (ChequeTaskHelper.FiscalizeHardAlcoOrderIds.Contains(order.Id))
                        {
                            ChequeTaskHelper.FiscalizeHardAlcoOrderIds.Remove(order.Id);
                        }
                    }
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error($"{ex}");
                }
                finally
                {
                    // Cached items for this order are dropped whether the send succeeded, failed
                    // or returned early for lack of stamps.
                    if (HardAlcoHandling._orderItems.ContainsKey(order.Id))
                    {
                        HardAlcoHandling._orderItems.Remove(order.Id);
                    }
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error($"{e}");
            }
        }

        /// <summary>
        /// Dev method
        /// </summary>
        public static void PluginInformation((IViewManager viewManager, IReceiptPrinter receiptPrinter) obj)
        {
            var viewManager = obj.viewManager;

            var header = "Информация о плагине LanroVel:";
            // Permissive mode shows as on when any legal person has it active. Its type comes from
            // the first legal person, and the interpolation is empty when the list is empty. The
            // counts come from the loaded product data.
            var text =
                $"Версия плагина: {Assembly.GetExecutingAssembly().GetName().Version}" +
                $"\nВерсия iikoFront: {PluginContext.Integration.GetApplicationVersion()}" +
                $"\nТокен маркировки: {Settings.Default.LanroVelToken}" +
                $"\nТокен ЕГАИС: {Settings.Default.LanroVelHardAlcoToken}" +
                $"\nРазрешительный режим: {(LanroVelHandler.LegalPersonsList.Any(x => x.IsPermissiveModeActive) ? "Включен" : "Выключен")}" + //legalPerson
                $"\nТип разрешительного режима: {LanroVelHandler.LegalPersonsList.FirstOrDefault()?.PermissiveMode.GetDescription()}" +
                $"\nHardMode Маркировка: {(Settings.Default.IsHardModeBeer ? "Включен" : "Выключен")}" +
                $"\n" +
                $"Кол-во маркированной продукции: {LanroVelHandler.ProductData.MarkingProducts.Count()}\n" +
                $"Кол-во разливной продукции: {LanroVelHandler.ProductData.KegsBeer.Count()}\n" +
                $"Кол-во ЕГАИС продукции: {LanroVelHandler.ProductData.LanroVelDishes.Count()}\n" +
                $"Текущая дата: {DateTime.Now}";

            viewManager.ShowOkPopup(header, text);
        }

        internal static void GetTsPiotInformation((IViewManager viewManager, IReceiptPrinter receiptPrinter) obj)
        {
            try
            {
                // The response is stored in KKTInfo even when it is null. The popup appears only
                // when both a view manager and a response exist.
                var response = SoldaFenPlugin.TsPiotApiClientInstance.GetInfo();

                SoldaFenPlugin.KKTInfo = response;

                if (obj.viewManager != null && response != null)
                {
                    obj.viewManager.ShowOkPopup("Информация о состоянии ТС Пиот",
                        $"Идентификатор ТС Пиот: {response.TsPiotId}" +
                        $"\nСерийный номер ККТ: {response.KKTSerialNumber}" +
                        $"\nСерийный номер фискального регистратора: {response.FiscalSerialNumber}" +
                        $"\nИНН: {response.KKTInn}");
                }
            }
            catch (Exception e)
            {
                // Errors are only logged, so a failed request leaves the menu action without any
                // message on screen.
                PluginContext.Log.Error($@"Ошибка при получении информации о ККТ: {e}");
            }
        }

        /// <summary>
        /// Разделяет количестенные позиции на отдельные, что позволяет поштучно пивные, и маркированные товары
        /// </summary>
        /// <param name="items">Список позиций заказа</param>
        /// <param name="isNeedToSplit">Необходимо ли разделять позиции?</param>
        /// <param name="os">Сервис операций (По желанию)</param>
        /// <param name="order">Заказ (По желанию)</param>
        /// <returns>Разделенные позиции количественного товара</returns>
        public static IReadOnlyList<IOrderRootItem> SplitOrderItems(List<IOrderProductItem> items, bool isNeedToSplit, IOperationService os = null, IOrder order = null)
        {
            IReadOnlyList<IOrderRootItem> splitedItems = null;

            // Returns null, not an empty list, when no split is requested.
            if (!isNeedToSplit) return splitedItems;

            // With both os and order given, the passed items are split exactly as given, with no
            // filtering.
            if (os != null && order != null)
            { splitedItems = SplitOrderCookingItem(order, items, os); }
            else
            {
                // Without both os and order, the items argument is replaced. Only live items of
                // the current order are split, and only those that are LanroVel dishes with an
                // amount above 1.
                PluginContext.Operations.TryEditCurrentOrder(idleOrder =>
                {
                    items = idleOrder.Item1.Items?.Where(x => !x.Deleted && x is IOrderProductItem) // Выбираем позиции заказа, которые не удалены и являются блюдом
                                                   .Select(x => x as IOrderProductItem) // Приводим их к типу блюда
                                                   .Where(x => LanroVelHandler.ProductData.LanroVelDishes.Any(y => y.Id == x.Product.Id)  // Ипользуем только ЕГАИС блюда, без этого невозможно будет отличить товар от напитка пива как такового
                                                   && x.Amount > decimal.One) // Разделению подлежат позиции, количество которых больше 1 
                                                   .ToList();

                    splitedItems = SplitOrderCookingItem(idleOrder.Item1, items, idleOrder.Item2);
                });
            }

            return splitedItems;
        }

        /// <summary>
        /// Разделяет заказ на отдельные позиции, что позволяет помозиционно работать с пивом и маркировкой 
        /// <br/><inheritdoc cref="LanroVelHandler.EnableSplitting"/>
        /// </summary>
        /// <param name="order">Заказ</param>
        /// <param name="items">Побираемые для разбиения позиции заказа</param>
        /// <param name="os">Сервис операций</param>
        /// <returns>Разделеннные позиции заказа</returns>
        private static IReadOnlyList<IOrderRootItem> SplitOrderCookingItem(IOrder order, List<IOrderProductItem> items, IOperationService os)
        {
            try
            {
                PluginContext.Log.Info($"Разделение позиций в заказе #{order.Number}({order.Id})");

                var editSession = os.CreateEditSession();

                foreach (var item in items)
                {
                    PluginContext.Log.Info($"Разделение позиции {item.Product.Name} - {item.Id}");
                    // Each pass splits one unit off the item. Amount 3 splits at 3 and 2 and stops
                    // at 1, leaving the original at 1 plus two new items. Amount 2.5 splits at 2.5
                    // and 1.5, leaving 0.5 on the original.
                    for (var i = item.Amount; i > decimal.One; i--)
                    {
                        editSession.SplitOrderCookingItem(decimal.One, order, item);
                    }
                }

                // All splits are submitted at once. The order is re-read only when something
                // changed.
                if (editSession.HasChanges)
                {
                    os.SubmitChanges(editSession, Credentials);

                    order = os.GetOrderById(order.Id);
                }

                // Returns every non-deleted item of the order, not only the ones created by
                // splitting.
                return order.Items.Where(x => !x.Deleted).ToList();
            }
            catch (Exception e)
            {
                PluginContext.Log.Error($"Ошибка при разделении позиций в заказе #{order.Number}({order.Id}): {e.Message}", e);

                // On failure the edit session is abandoned and the input items are returned
                // unchanged.
                return items;
            }
        }

        /// <summary>
        /// Формирует значения для первого тэга для позиций пива
        /// </summary>
        /// <param name="keg">Класс с информацией о позиции пива</param>
        /// <param name="oldSale">Чек продажи</param>
        /// <param name="viewManager">Менеджер показа</param>
        /// <returns>класс для первого тэга</returns>
        /// <exception cref="Exception"></exception>
        public static Ffd12ChequeSaleData GetFormattedFfd12Data(KegExternalDataObject keg, ChequeSale oldSale, IViewManager viewManager)
        {
            var data = string.Empty;

            // Only Validated and NotAvailable produce data. Any other status leaves an empty
            // string in the result.
            switch (keg.MarkStatus)
            {
                case MarkStatus.Validated:
                { // Валидный код пива
                    // An offline-validated keg adds Inst and Ver to the UUID and Time in the
                    // request part.
                    if (keg.IsCheckedOffline)
                    {// Проверка оффлайн
                        data =
                            keg.Taps.Keg.Cis +
                            "###1262:030" +
                            $"|||1263:{new DateTime(2023, 11, 21):dd.MM.yyyy}" +
                            "|||1264:1944" +
                            $"|||1265:UUID={keg.ReqId}&Time={keg.ReqTimeStamp}&Inst={keg.Inst}&Ver={keg.Version}";
                    }
                    else
                    {//проверка онлайн
                        // Online, the request part is added only when a request id exists and the
                        // timestamp is not long.MinValue. Otherwise only the bare code is sent.
                        data =  !string.IsNullOrEmpty(keg.ReqId) && !keg.ReqTimeStamp.Equals(long.MinValue)
                            ? keg.Taps.Keg.Cis +
                              "###1262:030" +
                              $"|||1263:{new DateTime(2023, 11, 21):dd.MM.yyyy}" +
                              "|||1264:1944" +
                              $"|||1265:UUID={keg.ReqId}&Time={keg.ReqTimeStamp}"
                            : keg.Taps.Keg.Cis;
                    }
                    break;
                }

                case MarkStatus.NotAvailable:
                    {// Не в обороте
                        // A keg not in circulation must carry a GTIN. Without one, the exception
                        // text asks the user to choose a tap.
                        if (string.IsNullOrEmpty(keg.Taps.Keg.Gtin))
                        {
                            throw new Exception($"{keg.Dish.Name} не имеет gtin. Выберете кран.");
                        }

                        // The volume uses the current culture with any comma replaced by a dot, so
                        // 0,5 becomes "0.5".
                        data = "###2000:" + keg.Taps.Keg.Gtin +
                                "|||2108:41|||2110:2" +
                            "|||1023:" + keg.Volume.ToString(CultureInfo.CurrentCulture).Replace(",", ".") +
                            "|||1262:030" +
                            $"|||1263:{new DateTime(2022, 3, 26):dd.MM.yyyy}" +
                            "|||1264:477" +
                            "|||1265:mode=horeca";
                        break;
                    }
            }
            // Status is 1 for a validated keg and otherwise taken from the old sale. The fraction
            // fields are copied from the old sale, and the last argument is 41 for every keg.
            return new Ffd12ChequeSaleData(data, keg.MarkStatus == MarkStatus.Validated ? 1 : oldSale.Ffd12?.Status,
                oldSale.Ffd12?.IsFractionalAmount,
                oldSale.Ffd12?.AmountNumerator, oldSale.Ffd12?.AmountDenominator, 41);
        }

        /// <summary>
        /// Формирует значения для первого тэга для позиций маркированных товаров
        /// </summary>
        /// <param name="bottle">Класс с информацией о позиции маркированного товара</param>
        /// <param name="oldSale">Чек продажи</param>
        /// <param name="viewManager">Менеджер показа</param>
        /// <returns>класс для первого тэга</returns>
        /// <exception cref="Exception"></exception>
        public static Ffd12ChequeSaleData GetFormattedFfd12Data(MarkingProductExternalDataObject bottle, ChequeSale oldSale, IViewManager viewManager)
        {
            var data = string.Empty;

            // Only Validated, OnlineFNSValidated and NotAvailable produce data. Other statuses
            // leave an empty string.
            switch (bottle.MarkStatus)
            {
                case MarkStatus.Validated:
                { // Валидный код маркированного товара
                    if (bottle.IsCheckedOffline)
                    { // Проверка оффлайн
                        data =
                            $"{bottle.Cis}" +
                            $"###1262:030|||1263:{new DateTime(2023, 11, 21):dd.MM.yyyy}|||1264:1944" + //ФФД 1.2 колонки 3-5
                            $"|||1265:" + //ФФД 1.2 колонка 6
                            $"UUID={bottle.ReqId}" +
                            $"&Time={bottle.ReqTimeStamp}" +
                            $"&Inst={bottle.Inst}" +
                            $"&Ver={bottle.Version}";
                    }
                    else
                    {//проверка онлайн
                        // As with kegs, the request part is added online only when a request id
                        // and a real timestamp are present.
                        data = (!string.IsNullOrEmpty(bottle.ReqId) && !bottle.ReqTimeStamp.Equals(long.MinValue)
                        ? bottle.Cis +
                          $"###1262:030|||1263:{new DateTime(2023, 11, 21):dd.MM.yyyy}|||1264:1944" + //ФФД 1.2 колонки 3-5
                          "|||1265:" + //ФФД 1.2 колонка 6
                              $"UUID={bottle.ReqId}" +
                              $"&Time={bottle.ReqTimeStamp}"
                        : bottle.Cis);
                    }

                    break;
                }
                case MarkStatus.OnlineFNSValidated: // Без разрешительного режима: в чек передается GTIN
                // OnlineFNSValidated falls through and builds the same GTIN-based string as
                // NotAvailable.
                case MarkStatus.NotAvailable:
                    {// Не в обороте
                        // GTIN source, in order: the bottle's own Gtin; then, for a code longer
                        // than 16 characters starting with "01", the 14 characters after the
                        // prefix of the escaped code; then the GTIN of the product matching the
                        // sale's ProductId. The last can be null.
                        data =
                            $"###2000:" +
                            (!string.IsNullOrEmpty(bottle.Gtin) // Проверяем есть ли уже в боттле сгенерированный или ручной гтин
                                ? bottle.Gtin
                                : CheckMarkForGtin(bottle.Cis)
                                    ? EscapeSpecialCharacters(bottle.Cis).Substring(2, 14) // Если метод вернул тру, это значит что код маркера формата 01
                                    : LanroVelHandler.ProductData.MarkingProducts.FirstOrDefault(x => x.Id.Equals(oldSale.ProductId))?.Gtin) + // Если фалс - достаем гтин из продукта
                            $"|||2108:0|||2110:2" + //ФФД 1.2 колонки 1-2
                            $"|||1023:{bottle.Count.ToString(CultureInfo.CurrentCulture).Replace(",", ".")}" + //ФФД 1.2 колонка 3
                            $"|||1262:030" + //ФФД 1.2 колонка 4
                            $"|||1263:{new DateTime(2022, 3, 26):dd.MM.yyyy}" + //ФФД 1.2 колонка 5
                            $"|||1264:477" + //ФФД 1.2 колонка 6
                            $"|||1265:mode=horeca"; //ФФД 1.2 колонка 7
                        break;
                    }
            }

            // Status is 1 only for Validated. The last argument is 0 for Validated and 41 for the
            // GTIN-based statuses.
            return new Ffd12ChequeSaleData(data, bottle.MarkStatus == MarkStatus.Validated ? 1 : oldSale.Ffd12?.Status,
                oldSale.Ffd12?.IsFractionalAmount,
                oldSale.Ffd12?.AmountNumerator, oldSale.Ffd12?.AmountDenominator, bottle.MarkStatus == MarkStatus.Validated ? 0 : 41);
        }

        /// <summary>
        /// Проверка на то, является ли значение массива Маркой содержащий в себе Gtin
        /// </summary>
        public static bool CheckMarkForGtin(string bottleCis)
        {
            PluginContext.Log.Info("Отсканированный код маркировки " + bottleCis);

            // Remove(2) keeps the first two characters. Example: "01" followed by 14 digits and a
            // serial, longer than 16 in total, returns true. Any code of 16 characters or fewer
            // returns false.
            return bottleCis.Length > 16 && bottleCis.Remove(2) == "01";
        }

        /// <summary>
        /// Экранирует спец-символы для 1 тэга
        /// </summary>
        public static string EscapeSpecialCharacters(string field)
        {
            // Spaces become the group separator character first. Backslashes are doubled before
            // the other escapes add new backslashes, so those added backslashes are not doubled
            // again. Example: "a#b" becomes "a\#b".
            return field.Replace(" ", "\x1D")
                        .Replace(@"\", @"\\")
                        .Replace("#", @"\#")
                        .Replace(":", @"\:")
                        .Replace("|", "\\|");
        }

        /// <summary>
        /// Проверяет изменились ли позиции пива в заказе
        /// </summary>
        /// <param name="order">Класс заказа</param>
        /// <param name="orderItems">Позиции заказа</param>
        /// <param name="extDataType">ключ для TryGetExternalData</param>
        /// <returns>Сообщает о том, что были внесены изменения</returns>
        public static bool AreThereAnyChangesOfBeer(IOrder order, List<object> orderItems, string extDataType)
        {
            try
            {
                // A null or empty item list reports no change without reading stored data.
                if (orderItems == null || orderItems.Count == 0)
                {
                    return false;
                }

                // Type details
                var currentOrderItems = orderItems.OfType<IOrderProductItem>();

                var externalData = TryGetExternalData<List<Models.ExternalProductData>>(order, extDataType)
                                             ?? new List<Models.ExternalProductData>();

                // Stored item ids go into a set so that each live item can be looked up in
                // constant time.
                var externalOrderItemIds = new HashSet<Guid>(externalData.Select(y => y.OrderItemId));

                var orderItemsSum = default(decimal);
                // externalDataSum is the total stored in external data, while orderItemsSum sums
                // the live order items. For example, stored counts 1 + 1 against live amounts 1 + 2
                // give 2 ≠ 3, so true.
                var externalDataSum = externalData.Sum(externalItem => externalItem.Count);

                var needSplitting = false;
                foreach (var item in currentOrderItems)
                {
                    orderItemsSum += item.Amount;
                    // A live item missing from the stored data is counted as a change even when
                    // the totals match.
                    if (!externalOrderItemIds.Contains(item.Id))
                    {
                        needSplitting = true;
                    }
                }

                return needSplitting || orderItemsSum != externalDataSum;
            }
            catch (Exception e)
            {
                // Any failure, including a deserialization error from the stored data, is logged
                // and reported as no change.
                PluginContext.Log.Error($"{e}");
                return false;
            }
        }

        /// <summary>
        /// Any exception gives false with a null out value.
        /// </summary>
        private static bool TryGetFileVersionInfo(string path, out FileVersionInfo fileVersionInfo)
        {
            fileVersionInfo = null;
            try
            {
                fileVersionInfo = FileVersionInfo.GetVersionInfo(path);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Получает список из LanroVel токенов
        /// </summary>
        public static List<Guid> GetLanroVelMarkingToken(out bool disabled)
        {
            var outList = new List<Guid>();
            disabled = false;

            var falseCounter = 0;

            // An empty or whitespace setting disables marking at once and returns an empty list.
            if (string.IsNullOrWhiteSpace(Settings.Default.LanroVelToken))
            {
                disabled = true;
                PluginContext.Log.Warn($"Значение [{Settings.Default.LanroVelToken}] не является Guid токеном! Функционал маркировки будет отключен.");
                return outList;
            }

            // Spaces are stripped and the setting is split on commas. A trailing comma yields an
            // empty entry, which counts as invalid.
            var tokenList = Settings.Default.LanroVelToken.Replace(" ","").Split(',').ToList();

            // Tokens are parsed in parallel, so the order of outList need not match the order in
            // the setting.
            Parallel.ForEach(tokenList, token =>
            {
                if (!Guid.TryParse(token, out var guid) || guid.Equals(Guid.Empty))
                {
                    // Invalid tokens are counted with Interlocked because the body runs on several
                    // threads. Each one logs and shows a 15-second error.
                    System.Threading.Interlocked.Increment(ref falseCounter);
                    PluginContext.Log.Warn($"Значение [{Settings.Default.LanroVelToken}] не является Guid токеном! Функционал маркировки будет отключен.");
                    PluginContext.Operations.AddErrorMessage($"Значение [{Settings.Default.LanroVelToken}] не является Guid токеном! Функционал маркировки будет отключен.", "PrivoRio"
                        , TimeSpan.FromSeconds(15));
                }
                else
                {
                    // List<T> is not thread-safe, so additions are locked.
                    lock (outList)
                    {
                        outList.Add(guid);
                    }
                }
            });

            // Marking is disabled only when every entry is invalid. Example: "a, b" with one valid
            // GUID gives a count of 1 of 2 and stays enabled.
            if (falseCounter == tokenList.Count)
            {
                disabled = true;
            }

            return outList;
        }

        /// <summary>
        /// Получает LanroVel ЕГАИС токена
        /// </summary>
        public static Guid GetLanroVelEgaisToken(out bool disabled)
        {
            var guid = Guid.Empty;
            disabled = false;

            // Disabled early only when both the hard-alcohol token and the marking token are
            // empty.
            if (string.IsNullOrWhiteSpace(Settings.Default.LanroVelHardAlcoToken) && string.IsNullOrEmpty(Settings.Default.LanroVelToken))
            {
                disabled = true;
                PluginContext.Log.Warn($"Значение [{Settings.Default.LanroVelHardAlcoToken}] не является Guid токеном! Функционал ЕГАИС будет отключен.");
                return guid;
            }

            // An unparsable or all-zero hard-alcohol token falls back to the first valid marking
            // token. Because of the parallel parse, that token is not always the first one in the
            // setting. The fallback can also post its own marking error messages.
            if (!Guid.TryParse(Settings.Default.LanroVelHardAlcoToken, out var egaisToken) || egaisToken.Equals(Guid.Empty))
            {
                guid = GetLanroVelMarkingToken(out var markingDisabled)?.FirstOrDefault() ?? Guid.Empty;
            }
            else
            {
                guid = egaisToken;
            }

            // If neither source yields a GUID, this part is disabled and the user is notified for
            // 15 seconds.
            if (guid.Equals(Guid.Empty))
            {
                disabled = true;
                PluginContext.Log.Warn($"Значение [{Settings.Default.LanroVelHardAlcoToken}] не является Guid токеном! Функционал ЕГАИС будет отключен.");
                PluginContext.Operations.AddErrorMessage($"Значение [{Settings.Default.LanroVelHardAlcoToken}] не является Guid токеном! Функционал ЕГАИС будет отключен.", "PrivoRio", TimeSpan.FromSeconds(15));
            }

            return guid;
        }

        /// <summary>
        /// Метод вставки 1-го или нескольких элементов в ExternalData
        /// </summary>
        /// <param name="order">заказ</param>
        /// <param name="itemMarks">лист элементов</param>
        /// <param name="operationService">Сервис операций</param>
        public static void AddOrUpdateOrderMarkInfos(IOrder order, List<MarkingProductExternalDataObject> itemMarks, IOperationService operationService)
        {
            try
            {
                LanroVelHandler.IsChangedByPlugin = true;
                
                // The whole stored list is replaced by the given one. The IsChangedByPlugin flag
                // covers the write and is reset in finally.
                TryAddOrderExternalData("LanroVel_MarkingProducts", JsonConvert.SerializeObject(itemMarks), false, order, operationService);
            }
            finally
            {
                LanroVelHandler.IsChangedByPlugin = false;
            }
        }

        /// <summary>
        /// Метод вставки/обновления 1-го элемента в ExternalData
        /// </summary>
        /// <param name="order">заказ</param>
        /// <param name="itemMarkInfo">объект</param>
        /// <param name="os">Сервис операций</param>
        public static void AddOrUpdateOrderMarkInfo(IOrder order, MarkingProductExternalDataObject itemMarkInfo, IOperationService os)
        {

            lock (_updateLock)
            {
                try
                {
                    LanroVelHandler.IsChangedByPlugin = true;


                    const string extDataType = "LanroVel_MarkingProducts";
                    var orderProductItems = TryGetExternalData<List<MarkingProductExternalDataObject>>(order, extDataType) ?? new();
                    // Read-modify-write: every stored entry with the same OrderItemId is dropped
                    // and the new one is appended. Example: stored [A(item1), B(item2)] with new
                    // A'(item1) gives [B, A'].
                    if (orderProductItems.Any(x => x.OrderItemId.Equals(itemMarkInfo.OrderItemId)))
                    {
                        orderProductItems = orderProductItems
                                          .Where(x => !x.OrderItemId.Equals(itemMarkInfo.OrderItemId))
                                          .ToList();
                    }

                    orderProductItems.Add(itemMarkInfo);

                    // The order is re-read just before writing so that the edit session works on
                    // its current state.
                    order = os.GetOrderById(order.Id);

                    TryAddOrderExternalData(extDataType, JsonConvert.SerializeObject(orderProductItems), false, order, os);
                }
                finally
                {
                    LanroVelHandler.IsChangedByPlugin = false;
                }
            }
        }

        /// <summary>
        /// Диагностика <see cref="ChequeTask"/> <*для разработчика*> 
        /// </summary>
        /// <param name="receiptPrinter">Накопитель чеков</param>
        public static void ChequeTaskTester((IViewManager viewManager, IReceiptPrinter receiptPrinter) obj)
        {
            // Expects JSON holding "contexts", which contains "Beer List" with "BottleList" and
            // "KegList", and "Cheque Task" with "ChequeTask". Each level is re-serialized and
            // parsed again.
            var json = obj.viewManager.ShowKeyboard("Введите строку json", "", true, int.MaxValue, false, false, null, null);
            var data = JsonConvert.DeserializeObject<Dictionary<string, object>>(json);
            var context = JsonConvert.DeserializeObject<Dictionary<string, object>>(data["contexts"].ToString());
            var beerAndBottleList = JsonConvert.DeserializeObject<Dictionary<string, object>>(context["Beer List"].ToString());
            var bottles = JsonConvert.DeserializeObject<List<MarkingProductExternalDataObject>>(beerAndBottleList["BottleList"].ToString());
            var kegs = JsonConvert.DeserializeObject<List<KegExternalDataObject>>(beerAndBottleList["KegList"].ToString());

            var task = JsonConvert.DeserializeObject<ChequeTask>(JsonConvert.DeserializeObject<Dictionary<string, object>>(context["Cheque Task"].ToString())["ChequeTask"].ToString());

            using (var testerChequeHelper = new ChequeTaskHelper())
            {

                // Processing flags are cleared so that ProcessSales handles every bottle and keg
                // again.
                foreach (var bottle in bottles)
                {
                    bottle.Processing = false;
                }

                foreach (var keg in kegs)
                {
                    keg.Processing = false;
                }

                // Sales are copied, so processing changes the copy and not task.Sales, which
                // ValidateSalesSum then compares against.
                var newSales = new List<ChequeSale>(task.Sales);
                try
                {
                    // No order is passed. Errors from any of the three steps are logged and shown
                    // in a popup.
                    testerChequeHelper.ProcessSales(null, newSales, kegs, bottles, obj.viewManager);

                    testerChequeHelper.ValidateSalesSum(task, newSales, bottles, kegs);

                    testerChequeHelper.LogInfo(kegs, bottles, task, newSales);
                }
                catch (Exception e)
                {
                    PluginContext.Log.Error($"{e}");
                    obj.viewManager.ShowOkPopup("Error", $"{e}");
                }
            }

            obj.viewManager.ShowOkPopup("Успех", "Суммы позиций не найдено");
        }

        /// <summary>
        /// Метод кнопки для доставки по ддоступольему производству
        /// </summary>
        /// <param name="obj"></param>
        public static void DeliveryMarkingProductOrderButtonPressed((IDeliveryOrder deliveryOrder, IOperationService operationService, IViewManager viewManager, (Guid producId, string text, bool isPublic, string extDataType)) obj)
        {
            // The delivery order is passed as a plain order to the regular marking handler. The
            // fourth tuple element is not passed on.
            MarkingProductOrderButtonPressed((obj.deliveryOrder, obj.operationService, obj.viewManager));
        }

        /// <summary>
        /// Метод смены раскладки клавиатуры
        /// </summary>
        /// <param name="keyboardLayout"></param>
        public static void ChangeKeyboardLayout(string keyboardLayout)
        {
            // The layout is loaded with the activate flag, and the resulting handle is posted to
            // all top-level windows as an input-language change request. PostMessage returns
            // without waiting for the windows to switch.
            PostMessage((IntPtr)HwndBroadcast, WmInputlangchangerequest, IntPtr.Zero,
                LoadKeyboardLayout(keyboardLayout, 1));
        }

        // P/Invoke declarations
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr LoadKeyboardLayout(string pwszKlid, uint flags);

        [DllImport("user32.dll")]
        private static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Win32 message id for requesting an input-language change.
        /// </summary>
        private const uint WmInputlangchangerequest = 0x0050;
        /// <summary>
        /// Win32 handle value that addresses the message to every top-level window.
        /// </summary>
        private const int HwndBroadcast = 0xffff;
    }
}
