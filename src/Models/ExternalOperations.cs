/*
 * Static entry points for product marking codes, plus a way to send messages to other plugins.
 * CheckMark validates a code through SoldaFenPlugin.CrptApiClient for the legal person that owns
 * the product, and records the returned ReqId with its timestamp in CodesCheckData.
 * SetOrderItemMarkingCode accepts a code only if its request id was recorded there. It stores the
 * code as a validated entry in the order's "LanroVel_BottleBeer" external data list, which
 * GetOrderItemMarkingCode reads back. The marking operations return early when no legal person has
 * permissive mode active. ClearCodesCheckData resets the recorded ids and the cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Get.Front.SoldaFen.Models.DTOs;
using Get.Front.SoldaFen.Models.Helpers;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;

namespace Get.Front.SoldaFen.Models
{
    public static class ExternalOperations
    {
        /// <summary>
        /// Guards CodesCheckData and serializes the read-modify-write of order external data in
        /// GetOrderItemMarkingCode and SetOrderItemMarkingCode.
        /// </summary>
        private static readonly object _locker = new object();

        /// <summary>
        /// Maps a ReqId returned by CheckMark to its ReqTimestamp. SetOrderItemMarkingCode looks
        /// entries up here but never removes them; only ClearCodesCheckData empties the dictionary.
        /// </summary>
        private static Dictionary<string, long> CodesCheckData { get; } = new Dictionary<string, long>();
        
        /// <summary>
        /// SendExternalMessage sends the member name through ToString("G"), which matches the
        /// EnumMember values, for example "warn".
        /// </summary>
        public enum MessageType
        {
            [EnumMember(Value = "info")]
            info, 
            [EnumMember(Value = "warn")]
            warn
        }

        /// <summary>
        /// The remote operation returns a (success, message) pair. Failures and exceptions are only
        /// logged and never rethrown, so one failing plugin does not stop the others in the
        /// SendExternalMessage loop.
        /// </summary>
        private static void CallExternalOperation((int pluginId, string pluginName, string operationName) externalOperation, string request)
        {
            try
            {
                PluginContext.Log.Info($"Вызов внешней операции {externalOperation.operationName}");
                var result = PluginContext.Operations.CallExternalOperation<string, (bool, string)>(
                    externalOperation.pluginId,
                    externalOperation.pluginName,
                    externalOperation.operationName,
                    request);
                if (result.Item1)
                {
                    PluginContext.Log.Info("Отправка данных закончена успешно!");
                    return;
                }

                PluginContext.Log.Warn($"Отправка данных не выполнена. Сообщение: {result.Item2}");
            }
            catch (Exception e)
            {
                PluginContext.Log.Error($"Произошла ошибка при отправки данных: {e.Message}");
            }
        }

        /// <summary>
        /// Returns the registered external operations whose name equals callOperationName. When
        /// none match, or the lookup throws, it logs an error and returns null instead of an empty
        /// list.
        /// </summary>
        private static List<(int pluginId, string pluginName, string operationName)> GetExternalOperations(string callOperationName)
        {
            try
            {
                PluginContext.Log.Info("Поиск внешних зарегистрированных операций.");
                var operations = PluginContext.Operations.GetExternalOperations()
                    .Where(x => x.operationName.Equals(callOperationName))
                    .ToList();
                if (!operations.Any())
                    throw new Exception("Не удалось найти ни одной внешней операции.");
                PluginContext.Log.Info($"Удалось найти '{operations.Count}' операций.");
                return operations;
            }
            catch (Exception e)
            {
                PluginContext.Log.Error($"Произошла ошибка при получение внешних операций: {e.Message}");
            }

            return null;

        }

        public static void SendExternalMessage(string message, MessageType type)
        {
            try
            {
                PluginContext.Log.Info($"Отправка сообщения внешним плагинам.");
                // Every matched operation gets the same JSON text. Any exception raised here,
                // including one from the lookup result, is caught below and logged as a warning.
                GetExternalOperations("").ForEach(x =>
                {
                    PluginContext.Log.Info($"Отправка сообщения в плагин {x.pluginName}");
                    // Produces an object like {"type":"info","message":"..."}.
                    var messageText = JsonConvert.SerializeObject(new { type = type.ToString("G"), message });
                    PluginContext.Log.Info($"Сообщение: {messageText}");
                    CallExternalOperation(x, messageText);
                });
                PluginContext.Log.Info($"Отправка сообщений внешним операциям закончена.");
            }
            catch (Exception e)
            {
                PluginContext.Log.Warn($"Ошибка при отправке сообщения внешним плагинам: {e.Message}");
            }
        }

        /// <summary>
        /// The result is cached per argument tuple, so a later change to a legal person's
        /// permissive mode is not seen for an already cached product until the cache is emptied.
        /// </summary>
        [PostSharp.Patterns.Caching.Cache]
        public static bool IsProductMarked((Guid ProductId, string restoToken, int timeout, Guid pluginId) arg)
        {
            if (LanroVelHandler.LegalPersonsList.All(x => x.IsPermissiveModeActive == false))
                return false;
            var product = LanroVelHandler.ProductData.MarkingProducts.FirstOrDefault(x => x.Id == arg.ProductId);
            var legalPerson = LanroVelHandler.LegalPersonsList.FirstOrDefault(x => x.LanroVelToken == product?.Token);
            // True only when the product is in the marking list and its Token matches a legal
            // person whose permissive mode is active.
            var result = legalPerson != null && legalPerson.IsPermissiveModeActive && product != null;
            PluginContext.Log.Info($"Проверка на маркированный товар позиции {arg.ProductId}: {result}");
            return result;
        }

        public static string GetOrderItemMarkingCode(
            ((Guid orderId, Guid itemId) orderItem, string restoToken, int timeout, Guid pluginId) arg)
        {
            if (LanroVelHandler.LegalPersonsList.All(x => x.IsPermissiveModeActive == false))
                return null;
            lock (_locker)
            {
                // Checked again inside the lock, because the flag may change while this call waits
                // for the lock.
                if (LanroVelHandler.LegalPersonsList.All(x => x.IsPermissiveModeActive == false))
                    return null;
                PluginContext.Log.Info($"Вызвана операция запроса кода маркировки товара {arg.orderItem.itemId}::{arg.orderItem.orderId} " +
                                       $"\n// Операция вызвана ***::{arg.timeout}");
                var order = PluginContext.Operations.TryGetOrderById(arg.orderItem.orderId);
                if (order == null) return null;
                
                var externalDataObjects = order.TryGetExternalData<List<MarkingProductExternalDataObject>>("LanroVel_BottleBeer") 
                                          ?? new List<MarkingProductExternalDataObject>();
                // Null entries in the stored list are dropped, so the OrderItemId lookups below
                // cannot dereference null.
                if (externalDataObjects.Any(x => x == null))
                    externalDataObjects = externalDataObjects.Where(x => x != null).ToList();
                var data = externalDataObjects
                    .FirstOrDefault(x => x.OrderItemId == arg.orderItem.itemId && x.MarkStatus == MarkStatus.validated);
                if (data == null)
                {
                    PluginContext.Log.Info("Код маркировки продукта отсутствует");
                    return null;
                }

                // An empty stored Cis is returned as null, so callers see one value for "no code".
                var cis = string.IsNullOrEmpty(data.Cis) ? null : data.Cis;
                PluginContext.Log.Info($"Код маркировки продукта {arg.orderItem.itemId}: {cis}");
                return cis;
            }
        }

        public static bool SetOrderItemMarkingCode(
            ((Guid orderId, Guid orderItemId, string cis, string requestId) orderItem, string restoToken, int timeout, Guid pluginId) arg)
        {
            if (LanroVelHandler.LegalPersonsList.All(x => x.IsPermissiveModeActive == false))
                return false;
            lock (_locker)
            {
                if (arg.orderItem.cis?.StartsWith("\u001d") == true)
                {
                    arg.orderItem.cis = arg.orderItem.cis.TrimStart(Convert.ToChar("\u001d"));
                }
                
                PluginContext.Log.Info($"\nВызвана операция присвоения кода маркировки товару {arg.orderItem.orderItemId}::{arg.orderItem.orderId} " +
                                       $"\n// Код маркировки {arg.orderItem.cis}::{arg.orderItem.requestId} " +
                                       $"\n// Операция вызвана ***::{arg.timeout}");
                var order = PluginContext.Operations.TryGetOrderById(arg.orderItem.orderId);
                if (order == null || string.IsNullOrEmpty(arg.orderItem.cis) || string.IsNullOrEmpty(arg.orderItem.requestId)) return false;
                // A code is accepted only if CheckMark recorded this requestId. The stored
                // timestamp becomes ReqTimeStamp of the new entry.
                if (!CodesCheckData.TryGetValue(arg.orderItem.requestId, out var timestamp))
                    return false;
                
                var externalDataObjects = order.TryGetExternalData<List<MarkingProductExternalDataObject>>("LanroVel_BottleBeer") 
                                          ?? new List<MarkingProductExternalDataObject>();
                if (externalDataObjects.Any(x => x == null))
                    externalDataObjects = externalDataObjects.Where(x => x != null).ToList();
                // Unlike the read path, this matches an entry of any status, so an existing entry
                // for the item is replaced whatever its state.
                var data = externalDataObjects
                    .FirstOrDefault(x => x.OrderItemId == arg.orderItem.orderItemId);

                var orderItem = order.Items.OfType<IOrderProductItem>().FirstOrDefault(x => x.Id.Equals(arg.orderItem.orderItemId));
                var product = LanroVelHandler.ProductData.MarkingProducts.FirstOrDefault(x => x.Id == orderItem?.Product.Id);
                var legalPerson = LanroVelHandler.LegalPersonsList.FirstOrDefault(x => x.LanroVelToken == product?.Token);
                
                // Fails when the item is not a product item of the order, or its product has no
                // matching legal person. In that case nothing is written.
                if (orderItem == null || legalPerson == null) return false;
                
                try
                {
                    var externalDataObject = new MarkingProductExternalDataObject
                    {
                        ProductName = orderItem.Product.Name,
                        ProductId = orderItem.Product.Id,
                        Cis = arg.orderItem.cis,
                        Count = orderItem.Amount,
                        MarkStatus = MarkStatus.validated,
                        OrderItemId = orderItem.Id,
                        Token = legalPerson.CrptToken,
                        ReqId = arg.orderItem.requestId,
                        ReqTimeStamp = timestamp
                    };
                    // At most one entry per OrderItemId is kept: the old entry is removed, then
                    // the new validated one is appended.
                    if (data != null) externalDataObjects.Remove(data);
                    externalDataObjects.Add(externalDataObject);

                    // The whole list is serialized and written back under the same key, so the
                    // entries for other items are kept.
                    LanroVelHelper.TryAddOrderExternalData("LanroVel_BottleBeer",
                        JsonConvert.SerializeObject(externalDataObjects), false, order, null);
                    return true;
                }
                catch (Exception e)
                {
                    PluginContext.Log.Error($"Ошибка присвоения кода маркировки продукту {orderItem.Product.Name}::{orderItem.Id} " +
                                   $"\n// Ошибка {e.Message}" +
                                   $"\n// Операция вызвана ***::{arg.timeout}");
                    return false;
                }
            }
        }
        
        /// <summary>
        /// Cached per argument tuple including the json. A repeated identical call returns the
        /// cached JSON without contacting the service or recording ReqId again, until
        /// ClearCodesCheckData empties the cache.
        /// </summary>
        [PostSharp.Patterns.Caching.Cache]
        public static string CheckMark((string json, string restoToken, int timeout, Guid pluginId) arg)
        {
            if (LanroVelHandler.LegalPersonsList.All(x => x.IsPermissiveModeActive == false))
                return string.Empty;
            try
            {
                PluginContext.Log.Info($"Вызвана операция валидация кода маркировки товара" +
                                       $"\n// Код маркировки {arg.json} " +
                                       $"\n// Операция вызвана ***::{arg.timeout}");

                // A null or malformed json, or a missing CommodityMark, throws. The exception is
                // caught below, and the method then returns an empty string.
                var checkingMark = JsonConvert.DeserializeObject<MarkCheckRequest>(arg.json);
                if (checkingMark.CommodityMark.StartsWith("\u001d"))
                {
                    checkingMark.CommodityMark = checkingMark.CommodityMark.TrimStart(Convert.ToChar("\u001d"));
                }
                var product = LanroVelHandler.ProductData.MarkingProducts.FirstOrDefault(x => x.Id == checkingMark.ProductId);
                var legalPerson = LanroVelHandler.LegalPersonsList.FirstOrDefault(x => x.LanroVelToken.Equals(product?.Token));
                // Without a matching legal person, no request is made and the method falls through
                // to return an empty string.
                if (legalPerson != null)
                {
                    var result = SoldaFenPlugin.CrptApiClient.ValidateStamp(legalPerson.CrptToken, new Stamp
                    {
                        Codes = new List<string> { checkingMark.CommodityMark },
                        FiscalNumber = Generator.GenerateFiscalDriveNumber(SoldaFenPlugin.HostTerminalId)
                    }, legalPerson.Hosts);
                    // Callers get only the request id and the status derived by CrptHelper. That
                    // ReqId is the one SetOrderItemMarkingCode expects.
                    var markCheckResponse = new MarkCheckResponse
                    {
                        ReqId = result.ReqId,
                        CodeCheckStatus = CrptHelper.GetCheckStatus(result)
                    };
                    // A ReqId that is already present keeps its first timestamp. The dictionary is
                    // shared with SetOrderItemMarkingCode and ClearCodesCheckData, hence the lock.
                    lock (_locker)
                    {
                        if (!CodesCheckData.ContainsKey(result.ReqId))
                        {
                            CodesCheckData.Add(result.ReqId, result.ReqTimestamp);
                        }
                    }
                    PluginContext.Log.Info($"Результата операции валидации кода маркировки {JsonConvert.SerializeObject(markCheckResponse)}");
                    return JsonConvert.SerializeObject(markCheckResponse);
                }
            } catch (Exception e)
            {
                PluginContext.Log.Error($"Ошибка при вызове операции валидации кода маркировки {e.Message}" +
                                        $"\nTrace: {e.StackTrace}");
            }

            return string.Empty;
        }

        public static void ClearCodesCheckData()
        {
            lock (_locker)
            {
                // Clearing under the lock means a SetOrderItemMarkingCode that runs afterwards
                // rejects every previously checked request id.
                CodesCheckData.Clear();
                // The cached CheckMark answers carry the request ids cleared above, so the cache
                // is emptied too and the next check records a fresh id.
                ExternalWaiterInstance.MemoryCache.Trim(100);
            }
        }
    }
}
