/*
 * Keeps the order's stored draught-beer entries in step with its lines after each order change.
 * Processing skips delivery orders and nested calls, then does its work inside one
 * TryEditCurrentOrder callback. There it may split the lines of a New order, finds the beer lines
 * and reloads the stored list. For each line with configured taps it asks for a tap and volume,
 * adds a placeholder, or rescales the volume after a quantity change. Entries whose lines are gone
 * are then dropped, and the list is saved as JSON only when it changed and the order is neither
 * deleted nor closed.
 */
using Get.Front.SoldaFen.Models.Helpers;
using Get.Front.SoldaFen.Models.Interfaces;
using Get.Front.SoldaFen.Properties;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Get.Front.SoldaFen.Models
{
    /// <summary>
    /// Handles draught beer lines: keeps one KegExternalDataObject per order line in the order's
    /// "LanroVel_KegsBeer" external data, holding the chosen tap, the per-unit volume in litres and the
    /// total volume.
    /// </summary>
    public class BeerHandling : IHandling
    {
        /// <summary>
        /// Only IOrderProductItem entries among products are used, and the beer lines are looked up
        /// again inside the callback. Everything after the guard runs with the shared flag
        /// LanroVelHandler.IsChangedByPlugin set, and both exits clear it together with
        /// IsDeletingItem.
        /// </summary>
        public void Processing(IOrder order, IEnumerable<object> products)
        {
            // Reentrancy guard: edits made below raise further order change events, and this
            // flag makes those nested calls return at once instead of asking for taps again. It
            // is checked before the try, so a nested call does not clear it in the finally.
            if (LanroVelHandler.IsChangedByPlugin)
                return;

            try
            {
                // Проверка на доставку, плагин не применяется
                if (order is IDeliveryOrder)
                    return;

                // This list is handed to LanroVelHelper.SplitOrderItems for New orders and is then
                // replaced by the beer lines that BeerHelper finds.
                var orderBeer = products.OfType<IOrderProductItem>().ToList();

                // Set whenever kegsList changes; the stored JSON is rewritten only if this ends
                // true, so a pass that changes nothing leaves the external data untouched.
                var isUpdate = false;

                // Set only after the delivery check, so a delivery order returns without setting
                // the flag; the finally blocks clear it on every later path.
                LanroVelHandler.IsChangedByPlugin = true;

                // Распределение напитков в пивные краны
                var kegsList = new List<KegExternalDataObject>();

                // The stored list is the JSON array saved under this key by earlier passes; with
                // no stored value the list stays empty, so every beer line counts as new.
                string extData = PluginContext.Operations.TryGetOrderExternalDataByKey(order, "LanroVel_KegsBeer");
                if (!string.IsNullOrEmpty(extData))
                {
                    kegsList = JsonConvert.DeserializeObject<List<KegExternalDataObject>>(extData);
                }
                // All edits and dialogs happen in this callback, and the order, orderBeer,
                // kegsList and extData captured from the outer scope are overwritten inside it.
                PluginContext.Operations.TryEditCurrentOrder(obj =>
                {
                    try
                    {
                        // Проверка есть ли разделение блюд
                        if (order.Status == OrderStatus.New)
                        {
                            // Splitting runs only for New orders, and it runs before the beer
                            // lines are searched.
                            LanroVelHelper.SplitOrderItems(orderBeer, obj.Item2, order);
                        }

                        // Проверка, есть ли напитки в заказе
                        if (!BeerHelper.TryFindKegsBeerInOrder(order, out List<object> beerProducts))
                        {
                            // Apart from a failed lookup, this is false only when there are neither
                            // draught lines nor stored entries, so nothing is left to clean up.
                            return;
                        }

                        // From here on, orderBeer holds the lines found by BeerHelper rather than
                        // the items passed in. The order and its stored list are also fetched
                        // again by id, so the loop starts from current data.
                        orderBeer = beerProducts.OfType<IOrderProductItem>().ToList();
                        order = obj.Item2.GetOrderById(order.Id);
                        extData = PluginContext.Operations.TryGetOrderExternalDataByKey(order, "LanroVel_KegsBeer");
                        if (!string.IsNullOrEmpty(extData))
                        {
                            kegsList = JsonConvert.DeserializeObject<List<KegExternalDataObject>>(extData);
                        }

                        // Проверка, есть ли предварительно сохраненные краны
                        foreach (var beer in orderBeer)
                        {
                            // A line counts only if its product has an entry in
                            // LanroVelHandler.KegsBeer; lines whose product has no configured taps
                            // are skipped and get no stored entry.
                            var selectTaps = LanroVelHandler.KegsBeer.FirstOrDefault(x => x.Dish.Id == beer.Product.Id);
                            if (selectTaps == null)
                            {
                                continue;
                            }

                            // Проверка, сохранен ли кран для позиции
                            var tap = kegsList.FirstOrDefault(x => x.OrderItemId == beer.Id);
                            
                            // Prompting happens only when the IsHardModeBeer setting is on and the
                            // order is still New; in every other case a line without an entry gets
                            // a silent placeholder.
                            if (Settings.Default.IsHardModeBeer && order.Status == OrderStatus.New)
                            {
                                // Запрос крана
                                if (tap == null)
                                {
                                    PluginContext.Log.Info($"Выбор крана для позиции в заказе: {beer.Product.Name} - {beer.Id}");
                                    // With exactly one configured tap no popup is shown and index
                                    // 0 is used; otherwise the chooser returns the picked position
                                    // in the tap list, and -1 is handled below as no choice.
                                    var index = selectTaps.Taps.Count == 1 ? 0 : obj.Item3.ShowChooserPopup("Выберите кран для:\n" + beer.Product.Name, selectTaps.Taps.Select(x => x.Name).ToList());
                                    if (index != -1)
                                    {
                                        PluginContext.Log.Info("orderItem.Product.MeasuringUnitName == " + beer.Product.MeasuringUnitName);

                                        // The dialog asks for millilitres, and any result that is
                                        // not a NumberInputDialogResult becomes null and leads to
                                        // the placeholder branch.
                                        var volumeWindow = obj.Item3.ShowInputDialog("Введите объем в мл\nДля позиции " + beer.Product.Name, Resto.Front.Api.Data.View.InputDialogTypes.IntKeybord) as Resto.Front.Api.Data.View.NumberInputDialogResult;
                                        if (volumeWindow != null)
                                        {
                                            // Volume is the line's total in litres: 500 ml and
                                            // Amount 2 give 500 * 2 / 1000 = 1.000, while 333 ml
                                            // and Amount 1.5 give 0.4995, which rounds away from
                                            // zero to 0.5. FirstVolume keeps the per-unit litres
                                            // (0.5 or 0.333), so a later quantity change can be
                                            // recomputed from it.
                                            var tapData = new KegExternalDataObject
                                            {
                                                OrderItemId = beer.Id,
                                                Dish = selectTaps.Dish,
                                                Taps = selectTaps.Taps[index],
                                                Volume = Math.Round((decimal) volumeWindow.Number * beer.Amount / 1000, 3, MidpointRounding.AwayFromZero),
                                                Count = beer.Amount,
                                                FirstVolume = (decimal)volumeWindow.Number / 1000,
                                                ProductName = beer.Size == null ? beer.Product.Name : beer.Product.Name + " " + beer.Size.Name
                                            };
                                            order = obj.Item2.GetOrderById(order.Id);
                                            kegsList.Add(tapData);
                                            isUpdate = true;
                                        }
                                        else if(volumeWindow == null)
                                        {
                                            // A placeholder with no tap and zero volume marks the
                                            // line as seen; the message points the cashier to the
                                            // LanroVel Beer menu to pick the tap.
                                            var tapData = new KegExternalDataObject
                                            {
                                                OrderItemId = beer.Id,
                                                Dish = selectTaps.Dish,
                                                Taps = null,
                                                Volume = 0,
                                                Count = beer.Amount,
                                                FirstVolume = 0,
                                                ProductName = beer.Size == null ? beer.Product.Name : beer.Product.Name + " " + beer.Size.Name
                                            };
                                            order = obj.Item2.GetOrderById(order.Id);
                                            kegsList.Add(tapData);
                                            isUpdate = true;
                                            obj.Item2.AddErrorMessage("Необходимо выбрать кран для " + beer.Product.Name + " в меню LanroVel Beer", "LanroVel", TimeSpan.FromSeconds(15));
                                        }
                                    }
                                    else if (index == -1)
                                    {
                                        // No tap was picked, so the same placeholder and 15-second
                                        // error message are used as when the volume dialog yields
                                        // nothing. Because the line now has an entry, later passes
                                        // do not ask about it again.
                                        var tapData = new KegExternalDataObject
                                        {
                                            OrderItemId = beer.Id,
                                            Dish = selectTaps.Dish,
                                            Taps = null,
                                            Volume = 0,
                                            Count = beer.Amount,
                                            FirstVolume = 0,
                                            ProductName = beer.Size == null ? beer.Product.Name : beer.Product.Name + " " + beer.Size.Name
                                        };
                                        order = obj.Item2.GetOrderById(order.Id);
                                        kegsList.Add(tapData);
                                        isUpdate = true;
                                        obj.Item2.AddErrorMessage("Необходимо выбрать кран для " + beer.Product.Name + " в меню LanroVel Beer", "LanroVel", TimeSpan.FromSeconds(15));
                                    }
                                }
                                else
                                {
                                    // Проверка, изменилось ли кол-во
                                    if (tap.Count != beer.Amount)
                                    {
                                        PluginContext.Log.Info($"Изменение кол-во для позиции в заказе: {beer.Product.Name} - {beer.Id}");
                                        // The old entry is replaced rather than edited: tap, dish
                                        // and per-unit volume carry over, and only Count and
                                        // Volume change. For example, FirstVolume 0.5 with Amount
                                        // going from 2 to 3 gives Volume 1.5. A placeholder keeps
                                        // FirstVolume 0, so its Volume stays 0.
                                        kegsList.Remove(tap);
                                        var tapData = new KegExternalDataObject
                                        {
                                            OrderItemId = beer.Id,
                                            Dish = tap.Dish,
                                            Taps = tap.Taps,
                                            Volume = Math.Round(tap.FirstVolume * beer.Amount, 3, MidpointRounding.AwayFromZero),
                                            FirstVolume = tap.FirstVolume,
                                            Count = beer.Amount,
                                            ProductName = beer.Size == null ? beer.Product.Name : beer.Product.Name + " " + beer.Size.Name
                                        };

                                        kegsList.Add(tapData);
                                        isUpdate = true;
                                    }
                                }
                            }
                            else
                            {
                                // Скрытое изменение кол-во при выключенной безопасном режиме (с помощью краном)
                                if (tap == null)
                                {
                                    // Outside hard mode, or once the order is no longer New, a new
                                    // line gets a placeholder with no prompt and no message, and
                                    // nothing later in this method fills in its tap.
                                    var tapData = new KegExternalDataObject
                                    {
                                        OrderItemId = beer.Id,
                                        Dish = selectTaps.Dish,
                                        Taps = null,
                                        Volume = 0,
                                        Count = beer.Amount,
                                        FirstVolume = 0,
                                        ProductName = beer.Size == null ? beer.Product.Name : beer.Product.Name + " " + beer.Size.Name
                                    };
                                    order = obj.Item2.GetOrderById(order.Id);
                                    kegsList.Add(tapData);
                                    isUpdate = true;
                                }
                                else
                                {
                                    // Проверка, изменилось ли кол-во
                                    if (tap.Count != beer.Amount)
                                    {
                                        // This is the same rescaling as in hard mode, so quantity
                                        // changes made after the order leaves New still update
                                        // Volume from FirstVolume.
                                        PluginContext.Log.Info($"Изменение кол-во для позиции в заказе: {beer.Product.Name} - {beer.Id}");
                                        kegsList.Remove(tap);
                                        var tapData = new KegExternalDataObject
                                        {
                                            OrderItemId = beer.Id,
                                            Dish = tap.Dish,
                                            Taps = tap.Taps,
                                            Volume = Math.Round(tap.FirstVolume * beer.Amount, 3, MidpointRounding.AwayFromZero),
                                            FirstVolume = tap.FirstVolume,
                                            Count = beer.Amount,
                                            ProductName = beer.Size == null ? beer.Product.Name : beer.Product.Name + " " + beer.Size.Name
                                        };
                                        kegsList.Add(tapData);
                                        isUpdate = true;
                                    }
                                }
                            }
                        }

                        order = obj.Item2.GetOrderById(order.Id);
                        // Удаление невалидных напитков
                        if (!orderBeer.Any() && kegsList.Any())
                        {
                            kegsList = new List<KegExternalDataObject>();
                            isUpdate = true;
                        }

                        // Проверка есть ли расхождение с тем что есть папитков на чеке и в объекте напитков
                        if (orderBeer.Count() != kegsList.Count())
                        {
                            // Pruning runs only when the line count and the entry count differ. It
                            // removes each entry whose OrderItemId is not the Id of a non-deleted
                            // item in the refreshed order. ToArray copies the list first, so
                            // entries can be removed from kegsList while it is enumerated.
                            foreach (var mistakeKeg in kegsList.ToArray().Where(x => !order.Items.Where(y => !y.Deleted).Select(s => s.Id).Contains(x.OrderItemId)))
                            {
                                PluginContext.Log.Info($"Для удаления найден объект {mistakeKeg.ProductName} - {mistakeKeg.OrderItemId}");
                                kegsList.Remove(mistakeKeg);
                                isUpdate = true;
                            }
                        }
                        if (isUpdate)
                        {
                            order = obj.Item2.GetOrderById(order.Id);
                            var json = JsonConvert.SerializeObject(kegsList);
                            // Closed and deleted orders are never written to, even when entries
                            // changed; the JSON built above is then discarded.
                            if (order.Status != OrderStatus.Deleted && order.Status != OrderStatus.Closed)
                            {
                                obj.Item2.AddOrderExternalData("LanroVel_KegsBeer", json, false, order, LanroVelHandler.Credentials);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        PluginContext.Log.Error($"{e}");
                    }
                    finally
                    {
                        // IsDeletingItem is cleared along with the guard on every exit from the
                        // callback, including the early return when no beer is found.
                        LanroVelHandler.IsDeletingItem = false;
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
                LanroVelHandler.IsDeletingItem = false;
                LanroVelHandler.IsChangedByPlugin = false;
            }
        }
    }
}
