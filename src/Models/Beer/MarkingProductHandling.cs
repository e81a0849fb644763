/*
 * Attaches beer marking data to the product items of a changed order. Processing skips delivery
 * orders and changes with no product items, sets the shared LanroVelHandler flag, and asks the
 * front to edit the current order through TryEditMarkingOrder. That callback reloads the order and
 * merges stored bottle mark info with the products that still need processing. It can run the
 * bottle processor for a single item, then writes the merged set back through BeerHelper. Both
 * methods clear the flag in their finally blocks.
 */
using Get.Front.SoldaFen.Models.DTOs;
using Get.Front.SoldaFen.Models.Helpers;
using Get.Front.SoldaFen.Models.Interfaces;
using PostSharp.Aspects;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

#pragma warning disable CS0618 // Тип или член устарел

namespace Get.Front.SoldaFen.Models.Beer
{
    /// <summary>
    /// Обработчик товаров с маркировкой пива
    /// </summary>
    public class MarkingProductHandling : IHandling
    {
        /// <summary>
        /// Обработка
        /// </summary>
        public void Processing(IOrder order, IEnumerable<object> products)
        {
            // The flag stops re-entry while this plugin's own edit raises further order
            // changes. It is checked before the try, so a nested call leaves it to the call that
            // set it, and it is cleared in both finally blocks.
            if (LanroVelHandler.IsChangedByPlugin) return;
            try
            {
                // A null sequence ends the call here; ToList enumerates the input only once.
                var orderItems = products?.ToList();
                if (orderItems == null) return;

                var productsForProcessing = orderItems.OfType<IOrderProductItem>().ToList();

                // The change is logged before the filter below, so skipped changes are logged too.
                PluginContext.Log.Info($"OrderChanged - {order.Number}({order.Id})");

                if (!productsForProcessing.Any() || order is IDeliveryOrder) return;

                LanroVelHandler.IsChangedByPlugin = true;
                PluginContext.Log.Info("Старт обработки маркированного товара");
                // The flag stays set while TryEditMarkingOrder runs as the edit callback.
                PluginContext.Operations.TryEditCurrentOrder(TryEditMarkingOrder);
            }
            catch (OperationCanceledException) { }
            catch (NotSupportedException) { }
            catch (Exception e)
            {
                // Only the message is logged and the exception is swallowed; cancellation and
                // unsupported operations are ignored silently.
                PluginContext.Log.Error($"Ошибка в процессинге маркированного товара - {e.Message}");
            }
            finally
            {
                LanroVelHandler.IsChangedByPlugin = false;
            }

        }

        /// <summary>
        /// Item1 is the order being edited, and Item2 is passed to BeerHelper and the bottle
        /// processor as the operation service.
        /// </summary>
        private void TryEditMarkingOrder((IOrder, IOperationService, Resto.Front.Api.UI.IViewManager) obj)
        {
            try
            {
                var order = PluginContext.Operations.TryGetOrderById(obj.Item1.Id);
                // Stored mark info for deleted items is excluded from the merge.
                var deletedItemsIds = order.Items.Where(x => x.Deleted).Select(x => x.Id).ToHashSet();
                // Grouping by item id and keeping the first entry leaves one record per item, so
                // ToDictionary cannot fail on a duplicate key.
                var info = BeerHelper.GetActualBottleMarkInfo(order, obj.Item2)
                    .Where(x => !deletedItemsIds.Contains(x.OrderItemId))
                    .GroupBy(x => x.OrderItemId)
                        .ToDictionary(x => x.Key, x => x.FirstOrDefault());

                var unprocessedProducts = BeerHelper.GetLanroVelProductsInfo(order, info, true, obj.Item2)
                    .GroupBy(x => x.Id)
                    .ToDictionary(x => x.Key, x => x.FirstOrDefault());

                // These are mark records whose item id matches no item in the order; they are
                // dropped from the result after the merge.
                var unprocessedBottleMarks = info.Keys.Except(order.Items.Select(x => x.Id)).ToList();


                // A pass that fails with the screen message waits and retries while attempts is
                // above zero. With 3 this gives up to four passes and three 700 ms waits before
                // rethrowing.
                int attempts = 3;

                while (true)
                {
                    try
                    {
                        // The order is reloaded on every pass, so a retry sees its current status.
                        order = PluginContext.Operations.GetOrderById(order.Id);

                        // Items are handled in parallel, so every read and write of the shared
                        // info dictionary is locked.
                        Parallel.ForEach(unprocessedProducts,
                            unprocessedItem =>
                            {
                                var itemFromLanroVel = LanroVelHandler.ProductData.MarkingProducts?.FirstOrDefault(x => x.Id == unprocessedItem.Value.Product.Id);
                                var markingProduct = new MarkingProductExternalDataObject(unprocessedItem.Value, itemFromLanroVel,
                                        itemFromLanroVel?.Token ?? Guid.Empty,
                                        LanroVelHandler.LegalPersonsList.FirstOrDefault(x => x.LanroVelToken == itemFromLanroVel?.Token)
                                   );
                                lock (info)
                                {
                                    // The stored Cis, Gtin and status carry over to the new
                                    // record. The old entry is removed so the Add below does not
                                    // hit an existing key.
                                    if (info.TryGetValue(markingProduct.OrderItemId, out var oldDataMarkingProduct))
                                    {
                                        markingProduct.Cis = oldDataMarkingProduct.Cis;
                                        markingProduct.Gtin = oldDataMarkingProduct.Gtin;
                                        markingProduct.MarkStatus = oldDataMarkingProduct.MarkStatus;
                                        info.Remove(oldDataMarkingProduct.OrderItemId);
                                    }
                                }

                                // An item is reprocessed when its mark is in error, or in hard
                                // mode when it has neither a Cis nor a Gtin.
                                if (markingProduct.MarkStatus == MarkStatus.Error ||
                                    (Properties.Settings.Default.IsHardModeBeer
                                     && string.IsNullOrWhiteSpace(markingProduct.Cis)
                                     && string.IsNullOrWhiteSpace(markingProduct.Gtin)))
                                {
                                    // The processor runs only for a New order with exactly one
                                    // unprocessed product.
                                    if (order.Status == OrderStatus.New && unprocessedProducts.Count == 1)
                                        markingProduct = LanroVelHandler.ProcessorLanroVelBeerBottle(markingProduct, order, obj.Item2, false);
                                }

                                lock (info)
                                {
                                    info.Add(markingProduct.OrderItemId, markingProduct);
                                }
                            });

                        // Null records and entries for ids missing from the order are removed
                        // before saving.
                        info = info
                            .Where(kvp => kvp.Value != null && !unprocessedBottleMarks.Contains(kvp.Key))
                            .ToDictionary(kvp => kvp.Key, kvp => kvp.Value);

                        BeerHelper.AddOrUpdateOrderMarkInfos(order, info.Values.ToList(), obj.Item2);
                        break;
                    }
                    catch (Exception e)
                    {
                        // Only this exact message triggers a retry; any other error goes to the
                        // outer handler.
                        if (e.Message == "Current screen doesn't support this operation." && attempts > 0) System.Threading.Thread.Sleep(700);
                        else throw;
                    }
                    finally
                    {
                        attempts--;
                    }
                }
            }
            catch (Exception e)
            {
                // The full exception, including its stack trace, is logged.
                PluginContext.Log.Error($"{e}");
            }
            finally
            {
                LanroVelHandler.IsChangedByPlugin = false;
            }
        }
    }
}
#pragma warning restore CS0618 // Тип или член устарел
