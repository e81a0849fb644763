/*
 * Handles bottled beer lines after an order change. Inside one TryEditCurrentOrder callback, it
 * builds a BottleBeerExternalDataObject for each product line that has no current bottle mark
 * entry and passes it to LanroVelHandler.ProcessorLanroVelBeerBottle. It shares the
 * LanroVelHandler.IsChangedByPlugin guard with BeerHandling, and it retries the pass while the
 * current screen rejects the operation.
 */
using Get.Front.SoldaFen.Models.DTOs;
using Get.Front.SoldaFen.Models.Helpers;
using Get.Front.SoldaFen.Models.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Get.Front.SoldaFen.Models
{
    public class BottleBeerHandling : IHandling
    {
        public void Processing(IOrder order, IEnumerable<object> products)
        {
            // Checked before the try, so a nested call does not clear the flag in the finally.
            if (LanroVelHandler.IsChangedByPlugin)
                return;

            try
            {
                var unprocessedProducts = products.OfType<IOrderProductItem>().ToList();

                PluginContext.Log.Info($"OrderChanged - {order.Number}({order.Id})");

                // An event with no product lines returns before the guard is set.
                if (!unprocessedProducts.Any())
                {
                    return;
                }

                // Проверка на доставку, плагин не применяется
                if (order is IDeliveryOrder)
                    return;

                LanroVelHandler.IsChangedByPlugin = true;

                PluginContext.Operations.TryEditCurrentOrder(obj =>
                {
                    try
                    {
                        order = PluginContext.Operations.TryGetOrderById(order.Id);
                        // Парсинг текущих позиций
                        unprocessedProducts = BeerHelper.GetLanroVelProductsInfo(order, true, obj.Item2);
                        // The line list is parsed again from the refreshed order, and only mark
                        // entries that belong to one of those lines are kept; lines without a
                        // matching entry are the ones processed below.
                        var actualBottleMarkInfos = BeerHelper.GetActualBottleMarkInfo(order, obj.Item2).Where(x => unprocessedProducts.Any(y => y.Id.Equals(x.OrderItemId))).ToList();

                        // On the screen-not-supported error the whole pass waits 700 ms and starts
                        // again from the first line. With attempts starting at 3, there are at
                        // most four passes and three waits. A fourth failure, or any other
                        // exception, is rethrown to the outer catch and logged.
                        var attempts = 3; while (true)
                        {
                            try
                            {
                                foreach (var unprocessedItem in unprocessedProducts)
                                {
                                    // The order is fetched again before each line, so each call
                                    // gets the order as it is after the previous line.
                                    order = PluginContext.Operations.GetOrderById(order.Id);
                                    // обработка изменений
                                    if (!actualBottleMarkInfos.Any(x => x.OrderItemId.Equals(unprocessedItem.Id)))
                                    {
                                        var newItem = new BottleBeerExternalDataObject(unprocessedItem, string.Empty);
                                        try
                                        {
                                            // An exception from processing one line is caught here
                                            // and handed to LanroVelHandler.GetErrorMessage
                                            // instead of going straight to the retry handler.
                                            LanroVelHandler.ProcessorLanroVelBeerBottle(newItem, order, obj.Item2, false);
                                        }
                                        catch (Exception e)
                                        {
                                            LanroVelHandler.GetErrorMessage(e);
                                        }
                                    }
                                }

                                break;
                            }
                            catch (Exception e)
                            {
                                if (e.Message == "Current screen doesn't support this operation." && attempts > 0)
                                {
                                    Thread.Sleep(700);
                                }
                                else
                                    throw;
                            }
                            attempts--;
                        }

                    }
                    catch (Exception e)
                    {
                        PluginContext.Log.Error($"{e}");
                    }
                    finally
                    {
                        // As in BeerHandling, the guard is released here and again in the outer
                        // finally, so it is cleared even when the callback does not run.
                        LanroVelHandler.IsChangedByPlugin = false;
                    }
                });

            }
            catch (Exception e)
            {
                // Only the message is logged here, while exceptions inside the callback are logged
                // in full.
                PluginContext.Log.Error(e.Message);
            }
            finally
            {
                LanroVelHandler.IsChangedByPlugin = false;
            }
        }
    }
}
