/*
 * Exposes marking-code operations to other Front plugins and relays short messages to them.
 * CheckMark validates a code through CrptHelper and stores the raw check result in
 * SoldaFenPlugin.WaiterInstance.CodesCheckData under its request id. SetOrderItemMarkingCode later
 * looks that id up and, if the check passed, writes a Validated entry into the order's
 * LanroVel_MarkingProducts external data, which GetOrderItemMarkingCode reads back. Every marking
 * operation returns its empty value (false, null or an empty string) when no legal person in
 * LanroVelHandler.LegalPersonsList has permissive mode active. SendExternalMessage finds matching
 * external operations and calls each one with a JSON payload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Get.Front.SoldaFen.ApiClients.CrptApiClient.DTOs;
using Get.Front.SoldaFen.ApiClients.Helpers;
using Get.Front.SoldaFen.ApiClients.Helpers.Enums;
using Get.Front.SoldaFen.ApiClients.TsPiotApiClient.Models;
using Get.Front.SoldaFen.ApiClients.TsPiotApiClient.Models.Enums;
using Get.Front.SoldaFen.Services.IikoServices;
using Get.Front.SoldaFen.Services.IikoServices.Enums;
using Get.Front.SoldaFen.Services.IikoServices.Models;
using Get.Front.SoldaFen.Services.Integrations.Plugins.Models;
using Newtonsoft.Json;
using PostSharp.Patterns.Caching;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;

namespace Get.Front.SoldaFen.Services.IntegrationServices.Plugins;

public class ExternalOperations
{
    #region Send External Message
    
    /// <summary>
    /// Level of a message sent to external plugins; each EnumMember value equals its member name.
    /// </summary>
    public enum MessageType
    {
        [EnumMember(Value = "info")]
        info,
            
        [EnumMember(Value = "warn")]
        warn
    }

    #endregion
    
    #region Check And Send

    /// <summary>
    /// Serializes GetOrderItemMarkingCode and SetOrderItemMarkingCode, so the read, modify and
    /// write of an order's marking list in SetOrderItemMarkingCode does not interleave with another
    /// set or a read made through these methods.
    /// </summary>
    private static object _locker = new();
    
    /// <summary>
    /// Sends one string request to one registered operation and expects a (success, description)
    /// pair back; the outcome is only logged, nothing is returned.
    /// </summary>
    private static void CallExternalOperation((int pluginId, string pluginName, string operationName) externalOperation, string request)
    {
        try
        {
            PluginContext.Log.Info($"Вызов внешней операции {externalOperation.operationName}");
            var result = PluginContext.Operations.CallExternalOperation<string, (bool success, string description)>(externalOperation.pluginId, externalOperation.pluginName, externalOperation.operationName, request);
            if (result.success)
            {
                PluginContext.Log.Info("Отправка данных закончена успешно!");
            }
            else
            {
                PluginContext.Log.Warn($"Отправка данных не выполнена. Сообщение: {result.description}");
            }
        }
        catch (Exception e)
        {
            // Errors are logged, not rethrown, so inside SendExternalMessage's loop one failing
            // plugin does not stop the calls to the rest.
            PluginContext.Log.Error($"Произошла ошибка при отправки данных: {e.Message}");
        }
    }

    /// <summary>
    /// Matches on the third tuple element, the operation name. An empty match is thrown and caught,
    /// so the caller gets null both when nothing matches and when the lookup fails, never an empty
    /// list.
    /// </summary>
    private static List<(int pluginId, string pluginName, string operationName)>? GetExternalOperations(string callOperationName)
    {
        try
        {
            PluginContext.Log.Info("Поиск внешних зарегистрированных операций.");
            var externalOperations = PluginContext.Operations.GetExternalOperations().Where(x => x.Item3.Equals(callOperationName)).ToList();

            if (!externalOperations.Any())
            {
                throw new Exception("Не удалось найти ни одной внешней операции.");
            }
                    
            PluginContext.Log.Info($"Удалось найти '{externalOperations.Count}' операций.");

            return externalOperations;
        }
        catch (Exception ex)
        {
            PluginContext.Log.Error($"Произошла ошибка при получение внешних операций: {ex.Message}");
            return null;
        }
    }
    
    public static void SendExternalMessage(string message, MessageType type)
    {
        try
        {
            PluginContext.Log.Info("Отправка сообщения внешним плагинам.");
            // Type is the enum member name from ToString, which for both members equals its
            // EnumMember value, so the payload reads like {"Type":"warn","Message":"..."}.
            var info = new 
            {
                Type = type.ToString(),
                Message = message
            };
            
            GetExternalOperations("").ForEach(x =>
            {
                PluginContext.Log.Info($"Отправка сообщения в плагин {x.pluginName}");
                var request = JsonConvert.SerializeObject(info);
                PluginContext.Log.Info($"Сообщение: {request}");
                CallExternalOperation(x, request);
            });
                    
            PluginContext.Log.Info("Отправка сообщений внешним операциям закончена.");
        }
        catch (Exception ex)
        {
            PluginContext.Log.Warn($"Ошибка при отправке сообщения внешним плагинам: {ex.Message}");
        }
    }
    
    #endregion
    
    #region Marking Requests

    /// <summary>
    /// Marked with PostSharp's Cache aspect, so a repeated call with the same argument tuple may be
    /// answered from a stored result instead of running the body.
    /// </summary>
    [Cache]
    public static bool IsProductMarked((Guid productId, string operationName, int pluginId, Guid pluginGuid) arg)
    {
        // All is true for an empty list too, so with no legal persons the product is never
        // reported as marked.
        if (LanroVelHandler.LegalPersonsList.All(x => x.IsPermissiveModeActive == false))
        {
            return false;
        }
            
        var product = LanroVelHandler.ProductData.MarkingProducts.FirstOrDefault(x => x.Id == arg.productId);
        // The product's Token links it to the legal person with the same LanroVelToken; the result
        // is true only when the product is listed and that legal person has permissive mode on.
        var legalPerson = LanroVelHandler.LegalPersonsList.FirstOrDefault(x => x.LanroVelToken == product?.Token);
        var result = legalPerson is { IsPermissiveModeActive: true } && product != null ;
        PluginContext.Log.Info($"Проверка на маркированный товар позиции {arg.productId}: {result}");
        return result;
    }
    
    
    /// <summary>
    /// arg.Item1 carries (orderId, orderItemId); Item2 and Item3 are used only in the log to name
    /// the calling operation.
    /// </summary>
    public static string GetOrderItemMarkingCode(((Guid orderId, Guid orderItemId), string, int, Guid) arg)
    {
        if (LanroVelHandler.LegalPersonsList.All(x => x.IsPermissiveModeActive == false))
        {
            return null;
        }
        
        lock (_locker)
        {
            // Re-read after the lock is taken, so a change to permissive mode made while waiting
            // is still honoured.
            if (LanroVelHandler.LegalPersonsList.All(x => x.IsPermissiveModeActive == false))
            {
                return null;
            }
                
            PluginContext.Log.Info($"Вызвана операция запроса маркировки товара {arg.Item1.Item2}::{arg.Item1.Item1} " + $"\n// Операция вызвана {arg.Item2}::{arg.Item3}");
            
            var order = PluginContext.Operations.TryGetOrderById(arg.Item1.orderId);
            if (order == null)
            {
                return null;
            }
            
            var externalData = order.TryGetExternalData<List<MarkingProductExternalDataObject>>("LanroVel_MarkingProducts", null) ?? new List<MarkingProductExternalDataObject>();
            // Only an entry with MarkStatus.Validated counts, so an item whose stored entry is not
            // validated yields null just like an item without one.
            var markingProduct = externalData.FirstOrDefault(x => x.OrderItemId == arg.Item1.orderItemId && x.MarkStatus == MarkStatus.Validated);

            if (markingProduct == null)
            {
                PluginContext.Log.Info("Отсутствует код маркировки товара.");
                return null;
            }

            // An empty Cis is reported as null, so callers see null both for a missing entry and
            // for an entry without a code.
            var markingCode = string.IsNullOrEmpty(markingProduct.Cis) ? null : markingProduct.Cis;
            PluginContext.Log.Info($"Код маркировки товара {arg.Item1.orderItemId}: {markingCode}");
            return markingCode;
        }
    }
    
    /// <summary>
    /// arg.Item1 is (orderId, orderItemId, marking code, request id returned by CheckMark); Item2
    /// and Item3 of the outer tuple only name the caller in logs.
    /// </summary>
    public static bool SetOrderItemMarkingCode(((Guid orderId, Guid orderItemId, string, string), string, int, Guid) arg)
    {
        if (LanroVelHandler.LegalPersonsList.All(x => x.IsPermissiveModeActive == false))
        {
            return false;
        }
        
        lock (_locker)
        {
             
            // Every leading character 29 is trimmed, the same trimming CheckMark applies before
            // validating, so the stored Cis is in the trimmed form.
            if (arg.Item1.Item3?.StartsWith(Convert.ToChar(29).ToString()) == true)
            {
                arg.Item1.Item3 = arg.Item1.Item3.TrimStart(Convert.ToChar(29));
            }
            
            PluginContext.Log.Info($"\nВызвана операция присвоения маркировки товару {arg.Item1.Item2}::{arg.Item1.orderId} " + 
                                   $"\n// Код маркировки {arg.Item1.Item3}::{arg.Item1.Item4} " + $"\n// Операция вызвана {arg.Item2}::{arg.Item3}");
            var order = PluginContext.Operations.TryGetOrderById(arg.Item1.orderId);
            
            // The code and the request id are both required; a missing order or either empty
            // string gives false before any lookup.
            if (order == null || string.IsNullOrEmpty(arg.Item1.Item3) || string.IsNullOrEmpty(arg.Item1.Item4) )
            {
                return false;
            }

            // The code is attached only if CheckMark has already stored a check result under this
            // request id and the check passed it. Without a prior check, or for a refused code, the
            // call returns false.
            if (!SoldaFenPlugin.WaiterInstance.CodesCheckData.TryGetValue(arg.Item1.Item4, out var checkResult) || !checkResult.IsValid)
            {
                return false;
            }
            
            var externalData = order.TryGetExternalData<List<MarkingProductExternalDataObject>>("LanroVel_MarkingProducts", null) ?? new List<MarkingProductExternalDataObject>();
            var existingMarkingProduct = externalData.FirstOrDefault(x => x.OrderItemId == arg.Item1.orderItemId);
            // Only product items are searched; the item's product must also be in MarkingProducts
            // with a legal person for its token, otherwise the call returns false.
            var orderItem = order.Items.OfType<IOrderProductItem>().FirstOrDefault(x => x.Id.Equals(arg.Item1.orderItemId));
            var product = LanroVelHandler.ProductData.MarkingProducts.FirstOrDefault(x => x.Id == orderItem?.Product.Id);
            var legalPerson = LanroVelHandler.LegalPersonsList.FirstOrDefault(x => x.LanroVelToken == product?.Token);

            if (orderItem == null || legalPerson == null)
            {
                return false;
            }
            
            try
            {
                var markingProduct = new MarkingProductExternalDataObject();
                // The stored response type decides how the raw response is read: the default
                // PermissiveModeType as VerifiedMark, any other as TsPiotValidateResponse, which
                // also supplies the offline flag, Inst and Version.
                if (checkResult.ResponseType == default(PermissiveModeType))
                {
                    var data = checkResult.GetResponse<VerifiedMark>();
                    markingProduct = new MarkingProductExternalDataObject
                    {
                        ProductName = orderItem.Product.Name,
                        ProductId = orderItem.Product.Id,
                        Cis = arg.Item1.Item3,
                        Count = orderItem.Amount,
                        MarkStatus = MarkStatus.Validated,
                        OrderItemId = orderItem.Id,
                        Token = legalPerson.LanroVelToken,
                        ReqTimeStamp = data.ReqTimestamp,
                        ReqId = arg.Item1.Item4
                    };
                }
                else
                {
                    var data = checkResult.GetResponse<TsPiotValidateResponse>();
                    markingProduct = new MarkingProductExternalDataObject
                    {
                        ProductName = orderItem.Product.Name,
                        ProductId = orderItem.Product.Id,
                        Cis = arg.Item1.Item3,
                        Count = orderItem.Amount,
                        MarkStatus = MarkStatus.Validated,
                        OrderItemId = orderItem.Id,
                        Token = legalPerson.LanroVelToken,
                        ReqTimeStamp = data.ReqTimestamp,
                        ReqId = arg.Item1.Item4,
                        IsCheckedOffline = data.Status.Equals(ValidateStatus.OfflineMarkOk),
                        Inst = data.Inst,
                        Version = data.Version
                    };
                }

                // The first existing entry for this order item is swapped for the new one, and the
                // whole list is serialized and written back under the same key.
                if (existingMarkingProduct != null)
                {
                    externalData.Remove(existingMarkingProduct);
                }
                externalData.Add(markingProduct);
           
                IikoService.TryAddOrderExternalData("LanroVel_MarkingProducts", JsonConvert.SerializeObject(externalData), false, order, null);
                return true;
            }
            catch (Exception e)
            {
                // Any failure while building or saving the entry is logged with the caller's
                // identity and reported as false.
                PluginContext.Log.Error($"Ошибка присвоения маркировки продукту {orderItem.Product.Name}::{orderItem.Id} " + "\n// Ошибка " + e.Message + $"\n// Операция вызвана {arg.Item2}::{arg.Item3}");
                return false;
            }
        }
    }

    /// <summary>
    /// Also under the Cache aspect, so an identical request string may return a stored response
    /// without revalidating or touching CodesCheckData.
    /// </summary>
    [Cache]
    public static string CheckMark((string, string, int, Guid) arg)
    {
        if (LanroVelHandler.LegalPersonsList.All(x => x.IsPermissiveModeActive == false))
        {
            return string.Empty;
        }
            
        try
        {
            PluginContext.Log.Info($"Вызвана операция валидация маркировки товара\n// Код маркировки {arg.Item1} " + $"\n// Операция вызвана {arg.Item2}::{arg.Item3}");
            // arg.Item1 is a JSON MarkCheckRequest with CommodityMark and ProductId; a malformed
            // string throws and ends in the catch, giving an empty string.
            var checkingMark = JsonConvert.DeserializeObject<MarkCheckRequest>(arg.Item1);
            if (checkingMark.CommodityMark.StartsWith(Convert.ToChar(29).ToString()))
            {
                checkingMark.CommodityMark = checkingMark.CommodityMark.TrimStart(Convert.ToChar(29));
            }
            var product = LanroVelHandler.ProductData.MarkingProducts.FirstOrDefault(x => x.Id == checkingMark.ProductId);
            var legalPerson = LanroVelHandler.LegalPersonsList.FirstOrDefault(x => x.LanroVelToken.Equals(product?.Token));

            if (legalPerson != null)
            {
                // ValidateCis returns a pair; only its second element, the check result, is used.
                var result = CrptHelper.ValidateCis(legalPerson, checkingMark.CommodityMark, legalPerson.IsPermissiveModeActive).Item2;

                var info = new MarkCheckResponse();
                // TS_PIOT results are read as TsPiotValidateResponse and all others as
                // VerifiedMark; either way the reply is reduced to ReqId plus a status from
                // CrptHelper.GetCheckStatus.
                if (result.ResponseType == PermissiveModeType.TS_PIOT)
                {
                    var data = result.GetResponse<TsPiotValidateResponse>();
                    info = new MarkCheckResponse
                    {
                        ReqId = data.ReqId,
                        CodeCheckStatus = CrptHelper.GetCheckStatus(data.Status)
                    };
                }
                else
                {
                    var data = result.GetResponse<VerifiedMark>();
                    info = new MarkCheckResponse
                    {
                        ReqId = data.ReqId,
                        CodeCheckStatus = CrptHelper.GetCheckStatus(data)
                    };
                }

                // The full result is kept under its ReqId for SetOrderItemMarkingCode to find; if
                // that key is already present the first stored result stays.
                if (result != null && (!SoldaFenPlugin.WaiterInstance.CodesCheckData.ContainsKey(result.ReqId)))
                {
                    SoldaFenPlugin.WaiterInstance.CodesCheckData.Add(result.ReqId, result);
                }
                
                PluginContext.Log.Info($"Результат операции валидации маркировки " + JsonConvert.SerializeObject(info));
                return JsonConvert.SerializeObject(info);
            }
        }
        catch (Exception e)
        {
            PluginContext.Log.Error("Ошибка при вызове операции валидации маркировки " + e.Message + "\nTrace: " + e.StackTrace);
        }
        // Reached when no legal person matches the product's token or an exception was caught.
        return string.Empty;
    }
    #endregion
}
