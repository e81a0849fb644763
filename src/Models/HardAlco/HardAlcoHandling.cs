/*
 * Handles order changes for strong-alcohol lines. Processing reads the saved lists from the
 * order's extra data and fetches the current order. Inside one TryEditCurrentOrder callback it
 * sends each new or changed line with PUT and each vanished line with DELETE through ValidateItem.
 * ValidateItem sets the static IsUpdate flag, and when that flag is set the callback's finally
 * writes the current lines back into the extra data. When the service rejects a line, ValidateItem
 * shows a popup and lowers the amount or deletes the line through its own edit session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Get.Front.SoldaFen.Models.DTOs;
using Get.Front.SoldaFen.Models.Helpers;
using Get.Front.SoldaFen.Models.Interfaces;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.UI;

namespace Get.Front.SoldaFen.Models.HardAlco
{
    /// <summary>
    /// Reports strong-alcohol lines to the stamp service. It compares the stamps saved in the
    /// order's extra data under "LanroVel_Stamps" with the current stamps of the order.
    /// </summary>
    public class HardAlcoHandling : IHandling
    {
        /// <summary>
        /// Set by ValidateItem whenever a line is sent and read in the callback's finally to decide
        /// whether to save; it is static and is cleared when Processing ends.
        /// </summary>
        private static bool IsUpdate = false;

        /// <summary>
        /// Saved lists of stamped lines keyed by order id, replaced on each Processing call with
        /// the data read from the order.
        /// </summary>
        public static Dictionary<Guid, List<HardAlcoItem>> _orderItems = new Dictionary<Guid, List<HardAlcoItem>>();

        public void Processing(IOrder order, IEnumerable<object> products)
        {
            // Edits submitted from here raise order changes again. This flag makes those nested
            // calls return at once, before the try, so only the call that set it resets it in
            // the outer finally.
            if (LanroVelHandler.IsChangedByPlugin) return;
            try
            {
                LanroVelHandler.IsChangedByPlugin = true;

                // Only HardAlcoItem entries among the supplied products count, and they serve only
                // to decide whether to continue.
                var items = products.OfType<HardAlcoItem>().ToList();

                PluginContext.Log.Info($"OrderChanged - {order.Number}({order.Id})");

                var orderItems = new List<HardAlcoItem>();

                _orderItems = GetActualAlcoProducts(order);

                // Stops when the order has no saved list and no strong-alcohol products were
                // passed; when it goes on without a saved list, orderItems is null.
                if (!_orderItems.TryGetValue(order.Id, out orderItems) && !items.Any()) return;

                // Delivery orders return here without any call to the service; the outer finally
                // still clears both flags.
                if(order is IDeliveryOrder) return;

                // Имеются изменения в чеке, которые необходимо отправить в ЦДН
                // Для корректной работы плагина необходимо получить ордер из операции, т.к. актуальный заказ может измениться
                order = PluginContext.Operations.TryGetOrderById(order.Id);

                // These current lines are compared with the saved ones and are what gets saved
                // afterwards.
                var actualStampsInfo = HardAlcoHelper.GetActualStampsInfo(order);

                // In the callback tuple, Item1 is the order, Item2 the operation service and Item3
                // the view manager, as ValidateItem's parameters show.
                PluginContext.Operations.TryEditCurrentOrder(obj =>
                {
                    try
                    {
                        if (orderItems == null)
                        {
                            orderItems = new List<HardAlcoItem>();
                        }

                        // A duplicate Id makes ToDictionary throw; the catch logs the error and no
                        // line is sent.
                        var orderItemsDict = orderItems.ToDictionary(x => x.Id);

                        foreach (var item in actualStampsInfo)
                        {
                            PluginContext.Log.Info($"Старт обработки крепкого алкоголя для позиции {item.ProductId}");

                            // Example: a saved quantity of 2 and a current quantity of 2 skips the
                            // line, while a current quantity of 3 sends a PUT; lines missing from
                            // the saved list are also sent with PUT.
                            if (orderItemsDict.TryGetValue(item.Id, out var oldItem))
                            {
                                if (oldItem.Quantity == item.Quantity) continue;

                                ValidateItem(obj.Item1, item, HttpMethod.Put, obj.Item2, obj.Item3);
                            }
                            else
                            {
                                ValidateItem(obj.Item1, item, HttpMethod.Put, obj.Item2, obj.Item3);
                            }
                        }

                        // Ids that are saved but no longer present are sent with DELETE using the
                        // saved item; ToList takes a snapshot of those ids before the loop.
                        foreach (var id in orderItemsDict.Keys.Except(actualStampsInfo.Select(i => i.Id)).ToList())
                        {
                            if (orderItemsDict.TryGetValue(id, out var removedItem))
                            {
                                ValidateItem(obj.Item1, removedItem, HttpMethod.Delete, obj.Item2, obj.Item3);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        PluginContext.Log.Error($"{e}");
                    }
                    finally
                    {
                        // Saves only if at least one ValidateItem call ran; this order's entry is
                        // replaced by the current lines.
                        if (IsUpdate)
                        {
                            if (_orderItems.ContainsKey(order.Id))
                            {
                                _orderItems.Remove(order.Id);
                            }

                            _orderItems.Add(order.Id, actualStampsInfo);
                            // The order is fetched again so the extra data is written against its
                            // latest state, after any edits that ValidateItem submitted.
                            order = obj.Item2.GetOrderById(order.Id);
                            var processedItems = JsonConvert.SerializeObject(_orderItems);
                            // The whole dictionary is serialized into "LanroVel_Stamps", not only
                            // this order's list.
                            LanroVelHelper.TryAddOrderExternalData("LanroVel_Stamps", processedItems, false, order, obj.Item2);
                        }
                    }
                });
            }
            catch (Exception e)
            {
                // Cancellation and NotSupportedException end quietly without a log entry.
                if (e is OperationCanceledException || e is NotSupportedException) return;

                PluginContext.Log.Error("Ошибка в процессинге крепкого алкоголя - " + e.Message);
            }
            finally
            {
                // Runs on every exit once the try has begun, including the early returns, so the
                // next change is processed again.
                LanroVelHandler.IsChangedByPlugin = false;
                IsUpdate = false;
            }
        }

        public static Dictionary<Guid, List<HardAlcoItem>> GetActualAlcoProducts(IOrder order)
        {
            try
            {
                // Missing data, null data or data that fails to read gives an empty dictionary,
                // never null.
                return LanroVelHelper.TryGetExternalData<Dictionary<Guid, List<HardAlcoItem>>>(order, "LanroVel_Stamps", null)
                       ?? new Dictionary<Guid, List<HardAlcoItem>>();
            }
            catch (Exception e)
            {
                PluginContext.Log.Warn("Ошибка в получение данных о продуктах крепкого алкоголя: " + e.Message);
            }

            return new Dictionary<Guid, List<HardAlcoItem>>();
        }

        /// <summary>
        /// os and vm default to null but are used once the service rejects a line, so any call that
        /// can get a rejection must pass both.
        /// </summary>
        public static void ValidateItem(IOrder order, HardAlcoItem item, HttpMethod method,
                                                IOperationService os = null, IViewManager vm = null)
        {
            PluginContext.Log.Info($"Отправка информации о позиции крепкого алкоголя {item.ProductId}. Метод {method.Method}");
            IsUpdate = true;

            // Matches the first line that is not deleted and has the same product id, not the same
            // line id, so with several lines of one product the first one is used.
            var oItem = order.Items
                .OfType<IOrderProductItem>()
                .FirstOrDefault(x => x.Product.Id == item.ProductId && !x.Deleted);

            // Отправка позиции крепкого алкоголя в ЦДН и получение результата валидации
            var response = SoldaFenPlugin.LanroVelApiClient.ChangeHardAlcoItem(item, item.Id.ToString(), order.Id.ToString(), method);

            // A true first value ends the call with no change to the order; otherwise the second
            // value is parsed as a CacheResponse for its message.
            if (response.Item1) return;

            var responseError = JsonConvert.DeserializeObject<CacheResponse>(response.Item2);

            // Если сервер вернул ответ с ошибкой ("валидировано": false)
            PluginContext.Log.Info($"Отправка информации завершилась неудачно. Причина: {responseError.Message}. Объект {item.Id} будет удален из заказа или изменено его количество в заказе");
            vm.ShowErrorPopup($"{responseError.Message}. Необходимо добавить объем в торговый зал!");

            var session = os.CreateEditSession();

            // The line is changed only for a new order and a line still in Added status; otherwise
            // only the popup is shown.
            if (oItem != null && order.Status == OrderStatus.New && oItem.Status == OrderItemStatus.Added)
            {
                // Example: a saved quantity of 3 with a line amount of 3 sets the amount to 2,
                // while a quantity or amount of 1 deletes the line.
                if (item.Quantity > 1 && oItem.Amount > 1)
                {
                    // Если выполняется удаление позиции узаконенной алкоголя, но при этом количество в заказе больше 1, то уменьшаем количество на 1.
                    order = os.GetOrderById(order.Id);
                    session.ChangeOrderCookingItemAmount(item.Quantity - 1, oItem, order);
                }
                else
                {
                    // Удаление позиции алкоголя из чека.
                    order = os.GetOrderById(order.Id);
                    session.DeleteOrderItem(order, oItem);
                }
            }

            // Submits only when an edit was made, using the credentials stored on the handler.
            if (session.HasChanges)
            {
                os.SubmitChanges(LanroVelHandler.Credentials, session);
            }
        }
    }
}
