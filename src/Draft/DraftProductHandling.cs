/*
 * Keeps a per-order list of keg records for draft beer lines in sync with the order and stores it
 * as JSON in the order's external data under "LanroVel_Draft". Processing skips delivery orders
 * and then opens one TryEditCurrentOrder session. In that session it splits items of new orders
 * and collects the draft items. For each item whose product matches a keg in
 * LanroVelHandler.ProductData, it creates a record or rescales the volume of an existing one, and
 * then drops records whose order item is gone. The list is written back only when something
 * changed and the order is neither closed nor deleted, and both finally blocks reset the shared
 * static LanroVelHandler flags after each run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Get.Front.SoldaFen.ApiClients.CrptApiClient.DTOs;
using Get.Front.SoldaFen.ApiClients.LanroVelApiClient.DTOs;
using Get.Front.SoldaFen.Draft.Helpers;
using Get.Front.SoldaFen.Helpers.CommonAttributes;
using Get.Front.SoldaFen.Interfaces;
using Get.Front.SoldaFen.Services.IikoServices;
using Get.Front.SoldaFen.Services.IikoServices.Models;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.View;

namespace Get.Front.SoldaFen.Draft
{
    /// <summary>
    /// Класс для обработки разливного пива.
    /// </summary>
    public class DraftProductHandling : IHandling
    {
        /// <summary>
        /// The IOrderProductItem entries in products are used only for splitting; after that the
        /// working set is every draft item found in the order.
        /// </summary>
        [CatchExceptionAspect]
        public void Processing(IOrder order, IEnumerable<object> products)
        {
            // Changes the plugin makes to the order fire this handler again; this flag stops
            // that re-entry before the try, so the running call keeps it. It is set below and
            // cleared in both finally blocks.
            if (LanroVelHandler.IsChangedByPlugin) return;
            try
            {
                // Returning here still runs the outer finally, which clears IsDeletingItem even
                // though no edit was made.
                if (order is IDeliveryOrder) return;

                var orderBeer = products.OfType<IOrderProductItem>().ToList();

                var isUpdate = false;
                // Set before the edit session so that order changes made inside it do not start
                // this handler again.
                LanroVelHandler.IsChangedByPlugin = true;
                PluginContext.Log.Info($"Найдены изменения в составе разливных позиций для заказа {order.Number}({order.Id})");
                PluginContext.Operations.TryEditCurrentOrder((obj) =>
                {
                    // The dialogs work in milliliters and the records store liters, so each value
                    // crosses this factor once.
                    const int millilitersInLiter = 1000;
                    try
                    {
                        // Splitting happens only while the order is New, and it goes through the
                        // same edit session as the data write below.
                        if (order.Status == OrderStatus.New)
                        {
                            IikoService.SplitOrderItems(orderBeer, false, obj.Item2, order);
                        }

                        // Without draft items the method returns here, so the cleanup of stored
                        // records below does not run.
                        if (!DraftHelper.TryFindDraftProductsInOrder(order, out var draftItems)) return;
                        orderBeer = draftItems.OfType<IOrderProductItem>().ToList();

                        // Reads the order again through the edit session, so the checks below use
                        // that view of it rather than the method argument.
                        order = obj.Item2.GetOrderById(order.Id);

                        // Missing or unreadable data gives an empty list, which is filled and
                        // written back under the same key.
                        var extData = IikoService.TryGetExternalData<List<KegExternalDataObject>>(order, "LanroVel_Draft") ?? new List<KegExternalDataObject>();
                        foreach (var beer in orderBeer)
                        {
                            // Items whose product has no keg are skipped entirely, so they never
                            // get a record.
                            var keg = LanroVelHandler.ProductData.KegsBeer.FirstOrDefault(x => x.Dish.Id == beer.Product.Id);
                            // This is the legal person whose token equals the first marking token,
                            // or null if none matches; only its permissive flag is used.
                            var legalPerson = LanroVelHandler.LegalPersonsList.FirstOrDefault(x => x.LanroVelToken == SoldaFenPlugin.LanroVelMarkingToken.FirstOrDefault());
                            if (keg != null)
                            {
                                var extProduct = extData.FirstOrDefault(x => x.OrderItemId == beer.Id);

                                // The dialog branch runs only for New orders in hard or permissive
                                // mode; every other case falls through to the dialog-free handling
                                // below.
                                if (Properties.Settings.Default.IsHardModeBeer || legalPerson?.IsPermissiveModeForKegActive == true)
                                {
                                    if (order.Status == OrderStatus.New)
                                    {
                                        // The tap is asked for only once per item, because an
                                        // existing record, even an empty one, skips this block.
                                        if (extProduct == null)
                                        {
                                            PluginContext.Log.Info($"Выбор крана для позиции в заказе: {beer.Product.Name} - {beer.Id}");
                                            // With one tap, index 0 is used without a popup;
                                            // otherwise the popup's result is the chosen tap, and
                                            // -1 means nothing was chosen.
                                            var index = keg.Taps.Count == 1 
                                                ? 0 
                                                : obj.Item3.ShowChooserPopup("Выберите кран для:\n" + beer.Product.Name, keg.Taps.Select(x=>x.Name).ToList());

                                            NumberInputDialogResult inputValue = null;
                                            if (index != -1)
                                            {
                                                PluginContext.Log.Info("orderItem.Product.MeasuringUnitName == " + beer.Product.MeasuringUnit.Name);
                                                // Volume in ml comes from the dish volume if set
                                                // (0.5 L gives 500), else 1000 when packages are on,
                                                // else from the user; a dialog result of another
                                                // type becomes null.
                                                inputValue = keg.Dish.Volume > 0
                                                    ? new NumberInputDialogResult(decimal.ToInt32((keg.Dish.Volume * millilitersInLiter)!.Value))
                                                    : SoldaFenPlugin.WorkWithPackagesEnabled
                                                        ? new NumberInputDialogResult(millilitersInLiter)
                                                        : obj.Item3.ShowInputDialog("Введите объем в мл\nДля позиции " + beer.Product.Name, InputDialogTypes.INTEGER_NOT_NULL, 0) as NumberInputDialogResult;
                                            }

                                            if (inputValue is { })
                                            {
                                                // Example: 500 ml and amount 3 give Volume
                                                // round(1500/1000, 3) = 1.500 and FirstVolume 0.5,
                                                // the per-unit base for later rescaling.
                                                extProduct = new KegExternalDataObject
                                                {
                                                    OrderItemId = beer.Id,
                                                    Dish = keg.Dish,
                                                    Taps = keg.Taps[index],
                                                    Volume = decimal.Round((decimal)inputValue.Number * beer.Amount / millilitersInLiter, 3, MidpointRounding.AwayFromZero),
                                                    Count = beer.Amount,
                                                    FirstVolume = (decimal)inputValue.Number / millilitersInLiter,
                                                    ProductName = beer.Size != null ? beer.Product.Name + " " + beer.Size.Name : beer.Product.Name,
                                                };
                                            }
                                            else
                                            {
                                                // A cancelled choice still stores a record with no
                                                // tap and zero volumes, so this item is not prompted
                                                // again on later runs.
                                                extProduct = new KegExternalDataObject
                                                {
                                                    OrderItemId = beer.Id,
                                                    Dish = keg.Dish,
                                                    Taps = null,
                                                    Volume = decimal.Zero,
                                                    Count = beer.Amount,
                                                    FirstVolume = decimal.Zero,
                                                    ProductName = beer.Size != null ? beer.Product.Name + " " + beer.Size.Name : beer.Product.Name
                                                };
                                            }

                                            order = obj.Item2.GetOrderById(order.Id);
                                            extData.Add(extProduct);
                                            isUpdate = true;

                                            // The 15-second message points the user to the menu
                                            // where the tap can be set by hand.
                                            if (inputValue == null)
                                            {
                                                obj.Item2.AddErrorMessage("Необходимо выбрать кран для " + beer.Product.Name + " в меню LanroVel: Напитки на розлив", "LanroVel", TimeSpan.FromSeconds(15));
                                            }
                                        }
                                        else if (extProduct.Count != beer.Amount)
                                        {
                                            PluginContext.Log.Info($"Изменение кол-во для позиции в заказе: {beer.Product.Name} - {beer.Id}");

                                            // Rescales from the stored per-unit volume, e.g. 0.5 ×
                                            // 4 = 2.000; the chosen tap is kept.
                                            extProduct.Volume = decimal.Round(extProduct.FirstVolume * beer.Amount, 3, MidpointRounding.AwayFromZero);
                                            extProduct.Count = beer.Amount;
                                            extProduct.ProductName = beer.Size != null ? beer.Product.Name + " " + beer.Size.Name : beer.Product.Name;
                                            
                                            isUpdate = true;
                                        }

                                        // Skips the dialog-free handling, so unchanged records of
                                        // new orders in this mode are left as they are.
                                        continue;
                                    }
                                }

                                if (extProduct == null)
                                {
                                    // Without a dish volume, the fallback is 0 ml, or 1000 ml when
                                    // packages are on.
                                    var volume = new NumberInputDialogResult(0);
                                    if (SoldaFenPlugin.WorkWithPackagesEnabled)
                                    {
                                        volume = new NumberInputDialogResult(millilitersInLiter);
                                    }

                                    extProduct = new KegExternalDataObject
                                    {
                                        OrderItemId = beer.Id,
                                        Dish = keg.Dish,
                                    };

                                    // A tap is assigned automatically only when the keg has
                                    // exactly one; otherwise it stays unset.
                                    extProduct.Taps = keg.Taps.Count == 1 ? keg.Taps[0] : null;

                                    // Volume = volume per unit × amount, e.g. 0.5 × 2 = 1.000, with
                                    // the dish volume, else the fallback divided by 1000.
                                    extProduct.Volume = decimal.Round(keg.Dish.Volume > 0
                                        ? (decimal)keg.Dish.Volume * beer.Amount
                                        : (decimal)volume.Number / millilitersInLiter * beer.Amount, 3, MidpointRounding.AwayFromZero);
                                    extProduct.Count = beer.Amount;
                                    extProduct.FirstVolume = (decimal)(keg.Dish.Volume > 0 ? keg.Dish.Volume : (decimal)volume.Number / millilitersInLiter);
                                    extProduct.ProductName = beer.Size != null
                                        ? beer.Product.Name + " " + beer.Size.Name
                                        : beer.Product.Name;
                                    order = obj.Item2.GetOrderById(order.Id);
                                    extData.Add(extProduct);
                                    isUpdate = true;
                                }
                                else if (extProduct.Count != beer.Amount)
                                {
                                    PluginContext.Log.Info($"Изменение кол-во для позиции в заказе: {beer.Product.Name} - {beer.Id}");
                                    // Unlike the branch above, the record is replaced by a
                                    // rescaled copy, so it moves to the end of the list.
                                    extData.Remove(extProduct);

                                    var addition = new KegExternalDataObject
                                    {
                                        OrderItemId = beer.Id,
                                        Dish = extProduct.Dish,
                                        Taps = extProduct.Taps,
                                        Volume = decimal.Round(extProduct.FirstVolume * beer.Amount, 3, MidpointRounding.AwayFromZero),
                                        FirstVolume = extProduct.FirstVolume,
                                        Count = beer.Amount,
                                        ProductName = beer.Size != null ? beer.Product.Name + " " + beer.Size.Name : beer.Product.Name
                                    };

                                    extData.Add(addition);

                                    isUpdate = true;
                                }
                            }
                        }

                        order = obj.Item2.GetOrderById(order.Id);

                        // If no product item is left after filtering, every stored record is
                        // discarded.
                        if (!orderBeer.Any() && extData.Any())
                        {
                            extData = new List<KegExternalDataObject>();
                            isUpdate = true;
                        }

                        // The per-record scan runs only when the counts differ; a record is kept
                        // while its id is among the non-deleted items of the whole order.
                        if (orderBeer.Count() != extData.Count())
                        {
                            // The array copy is enumerated so that removing from extData does not
                            // change the collection being looped over.
                            var kegs = extData.ToArray();
                            foreach (var kegExternalDataObject in kegs.Where(x => !order.Items.Where(y => !y.Deleted).Select(s => s.Id).Contains(x.OrderItemId)))
                            {
                                PluginContext.Log.Info($"Для удаления найден объект {kegExternalDataObject.ProductName} - {kegExternalDataObject.OrderItemId}");
                                extData.Remove(kegExternalDataObject);

                                isUpdate = true;
                            }
                        }

                        if (isUpdate)
                        {
                            order = obj.Item2.GetOrderById(order.Id);
                            // The whole list is serialized, so the stored value always holds the
                            // full current set of records.
                            var jsonData = JsonConvert.SerializeObject(extData);

                            // For a closed or deleted order the computed changes are not stored.
                            if (order.Status != OrderStatus.Closed && order.Status != OrderStatus.Deleted)
                            {
                                IikoService.TryAddOrderExternalData("LanroVel_Draft", jsonData, false, order, obj.Item2);
                            }
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // ignored
                    }
                    catch (NotSupportedException)
                    {
                        // ignored
                    }
                    catch (Exception e)
                    {
                        // Cancellation and NotSupportedException are silently dropped; any other
                        // error is logged with its message only.
                        PluginContext.Log.Error("Ошибка в процессинге разливного пива - " + e.Message);
                    }
                    finally
                    {
                        // Resets the flags as soon as the edit callback ends, whether it ended
                        // normally, by an early return or by an error.
                        LanroVelHandler.IsDeletingItem = false;
                        LanroVelHandler.IsChangedByPlugin = false;
                    }
                });
            }
            catch (Exception e)
            {
                // Catches errors raised outside the callback, for example by the
                // TryEditCurrentOrder call itself; the finally below resets the flags again.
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
