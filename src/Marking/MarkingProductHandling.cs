/*
 * Reacts to a change in an order's product items by saving their marking data to the order as JSON
 * external data. Processing skips changes with no product items and delivery orders. For the rest
 * it raises the shared LanroVelHandler.IsChangedByPlugin flag and has the front run
 * TryEditMarkingOrder as an edit of the current order. That callback merges the stored marking
 * entries with the items MarkingHelper reports as unprocessed. It runs the bottle processor only
 * for a lone item in a new order, then writes the merged list back. Both methods clear the shared
 * flag when they finish.
 */
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using Newtonsoft.Json;
using PostSharp.Aspects;
using Resto.Front.Api.Data.Common;
using Get.Front.SoldaFen.Interfaces;
using Get.Front.SoldaFen.Marking.Helpers;
using Get.Front.SoldaFen.Services.IikoServices;
using Get.Front.SoldaFen.Services.IikoServices.Enums;
using Get.Front.SoldaFen.Services.IikoServices.Models;

namespace Get.Front.SoldaFen.Marking
{
    public class MarkingProductHandling : IHandling
    {
        public void Processing(IOrder order, IEnumerable<object> products)
        {
            List<object> productsList = null;
            List<IOrderProductItem> orderProductItems = null;
            // Edits made below raise change events that re-enter this handler. The flag makes
            // those nested calls return early, before the try, so only the outer call's finally
            // blocks clear it.
            if (LanroVelHandler.IsChangedByPlugin)
                return;

            try
            {
                // A null sequence ends the call here; the finally block still runs and clears the
                // flag.
                productsList = products?.ToList();
                if (productsList == null)
                    return;

                orderProductItems = productsList.OfType<IOrderProductItem>().ToList();

                if (!orderProductItems.Any())
                    return;

                if (order is IDeliveryOrder)
                    return;

                // Raised only after every early exit, so it marks the span of the edit call below.
                LanroVelHandler.IsChangedByPlugin = true;

                PluginContext.Log.Info(
                    $"Найдены изменения в составе маркированных позиций для заказа {order.Number}({order.Id})");

                PluginContext.Operations.TryEditCurrentOrder(TryEditMarkingOrder);
            }
            catch (Exception e)
            {
                // Cancelled or unsupported edits end without a log entry; the finally block still
                // clears the flag.
                if(e is OperationCanceledException || e is NotSupportedException)
                    return;
                PluginContext.Log.Error("Ошибка в процессинге маркированного товара - " + e.Message);
            }
            finally
            {
                LanroVelHandler.IsChangedByPlugin = false;
            }
        }

        private void TryEditMarkingOrder((IOrder, IOperationService, IViewManager) obj)
        {
            try
            {
                var order = PluginContext.Operations.TryGetOrderById(obj.Item1.Id);

                // Items flagged as deleted; their marking entries are left out of the stored info.
                var deletedItemsIds = order.Items.Where(x => x.Deleted).Select(x => x.Id).ToHashSet();

                // Stored marking entries keyed by order item id; when several share an id, the
                // first one is kept.
                Dictionary<Guid, MarkingProductExternalDataObject> info = MarkingHelper.GetActualProductMarkInfo(order, obj.Item2)
                    .Where(x => !deletedItemsIds.Contains(x.OrderItemId)).GroupBy(x => x.OrderItemId)
                    .ToDictionary(x => x.Key, x => x.FirstOrDefault());

                var unprocessedProducts = MarkingHelper
                    .GetLanroVelMarkingUnprocessedProductsInfo(order, info, true, obj.Item2)
                    .GroupBy(x => x.Id)
                    .ToDictionary(x => x.Key, x => x.FirstOrDefault());

                // Ids of stored entries that match no item in the order; these are dropped before
                // saving.
                var unprocessedBottleMarks =
                    info.Keys.Except(order.Items.Select(x => x.Id))
                        .ToList();
                // Each refused attempt sleeps and then decrements the counter, and a refusal with
                // the counter at 0 is rethrown. Starting from 3, the body therefore runs at most
                // four times.
                var attempts = 3;
                while (true)
                {
                    try
                    {
                        // values is the same dictionary object as info, so entries added in the
                        // loop are the ones filtered and saved after it. All parallel access to it
                        // goes through lock(values).
                        Dictionary<Guid, MarkingProductExternalDataObject> values = info;
                        // The order is read again on each attempt, so the status check below sees
                        // its current state.
                        order = PluginContext.Operations.GetOrderById(order.Id);
                        Parallel.ForEach(unprocessedProducts, unprocessedItem =>
                        {
                            // When no LanroVel product matches, the token becomes Guid.Empty and
                            // the legal person lookup compares against a null token.
                            var itemFromLanroVel = LanroVelHandler.ProductData.MarkingProducts
                                ?.FirstOrDefault(x => x.Id == unprocessedItem.Value.Product.Id);
                            var data = new MarkingProductExternalDataObject(unprocessedItem.Value,
                                itemFromLanroVel, itemFromLanroVel?.Token ?? Guid.Empty,
                                LanroVelHandler.LegalPersonsList.FirstOrDefault(x => x.LanroVelToken == itemFromLanroVel?.Token));

                            lock (values)
                            {
                                // An existing entry passes its code, GTIN and status to the new
                                // object. It is removed first so that the later Add does not hit a
                                // duplicate key.
                                if (values.TryGetValue(data.OrderItemId, out var prevValue))
                                {
                                    data.Cis = prevValue.Cis;
                                    data.Gtin = prevValue.Gtin;
                                    data.MarkStatus = prevValue.MarkStatus;
                                    values.Remove(prevValue.OrderItemId);
                                }
                            }


                            // The processor runs only for a new order with exactly one unprocessed
                            // item. For example, one unverified item is processed, while two
                            // unverified items at once are stored without it.
                            if ((data.MarkStatus == MarkStatus.Unverified ||
                                 (Properties.Settings.Default.IsHardModeBeer && data.IsNullMarkingCode()))
                                && order.Status == OrderStatus.New && unprocessedProducts.Count == 1)
                            {
                                data = MarkingHelper.ProcessorLanroVelBeerBottle(data, order, obj.Item2, false);
                            }

                            lock (values)
                            {
                                values.Add(data.OrderItemId, data);
                            }
                        });
                        // Drops null entries and entries whose item is no longer in the order
                        // before serializing.
                        info = info.Where(kvp => kvp.Value != null && !unprocessedBottleMarks.Contains(kvp.Key))
                            .ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
                        IikoService.TryAddOrderExternalData("LanroVel_MarkingProducts",
                            JsonConvert.SerializeObject(info.Values
                                .ToList()),
                            false, order, obj.Item2);
                        break;
                    }
                    catch (Exception ex)
                    {
                        // Retries only when the current screen refuses the edit, matched by the
                        // exact message text, also when the parallel loop wraps it. Every other
                        // error goes to the outer catch.
                        if ((ex is AggregateException aggregate ? aggregate.InnerException : ex)?.Message == "Current screen doesn't support this operation." && attempts > 0)
                        {
                            // Waits 700 ms before the next attempt.
                            Thread.Sleep(700);
                        }
                        else
                        {
                            throw;
                        }
                    }

                    --attempts;
                }
                
            }
            catch (Exception e)
            {
                // Logs the whole exception text and does not rethrow, so errors stop here.
                PluginContext.Log.Error($"{e}");
            }
            finally
            {
                // The callback clears the shared flag itself, besides the reset in Processing.
                LanroVelHandler.IsChangedByPlugin = false;
            }
        }
    }
}
