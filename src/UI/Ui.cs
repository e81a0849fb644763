/*
 * Lets the cashier assign a tap and a pour volume to each keg beer item of an order, in a loop
 * that reopens the item window after every edit. The static SelectedItemStampId is cleared before
 * each modal LanroVelItems dialog and read after it, and an empty value ends the loop. For a
 * chosen item the code asks for a tap, takes the volume from the dish or from an input dialog,
 * replaces that item's entry in beerList and stores the whole list as the order's "LanroVel_Draft"
 * external data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Get.Front.SoldaFen.ApiClients.LanroVelApiClient.DTOs;
using Get.Front.SoldaFen.Services.IikoServices;
using Get.Front.SoldaFen.Services.IikoServices.Models;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.UI;

namespace Get.Front.SoldaFen.UI
{
    internal class Ui
    {
        /// <summary>
        /// Order item id picked in the item window; Guid.Empty after the dialog means nothing was
        /// picked.
        /// </summary>
        public static Guid SelectedItemStampId = Guid.Empty;
        public static void ShowLanroVelItemsWPF(List<KegExternalDataObject> beerList, IViewManager vm, IOperationService os, IOrder order)
        {
            var millilitersInLiter = 1000;
            while (true)
            {
                try
                {
                    PluginContext.Log.Info($"Вызов окна для отображения пивных позциий {JsonConvert.SerializeObject(beerList)}");

                    SelectedItemStampId = Guid.Empty;
                    // Reloads the order by id on every pass so the listed items reflect its
                    // current state, including edits saved on the previous pass.
                    order = os.TryGetOrderById(order.Id);
                    // Only non-deleted product items whose product is one of the known keg beer
                    // dishes are passed to the window.
                    var beerItems = order.Items.OfType<IOrderProductItem>().Where(x => !x.Deleted && LanroVelHandler.ProductData.KegsBeer.Any(y => y.Dish.Id.Equals(x.Product.Id))).ToList();
                    UiDispatcher.DispatcherCallback(() => new LanroVelItems(beerList, beerItems)
                    { WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen, Topmost = true }.ShowDialog());
                    if (SelectedItemStampId == Guid.Empty) break;

                    // Reloaded again because the order may have changed while the modal window was
                    // open.
                    order = os.TryGetOrderById(order.Id);
                    // First throws when no entry has the selected id; the catch below then logs it
                    // and ends the loop.
                    var beer = beerList.First(x => x.OrderItemId == SelectedItemStampId);
                    var beerProduct = order.Items.OfType<IOrderProductItem>().FirstOrDefault(x => x.Id.Equals(SelectedItemStampId));
                    var stampData = LanroVelHandler.ProductData.KegsBeer.FirstOrDefault(x => x.Dish.Id == beer.Dish.Id);

                    PluginContext.Log.Info($"Выбрана позиция {beerProduct.Product.Name} - {beerProduct.Id}");

                    PluginContext.Log.Info($"Выбор крана для позиции в заказе: {beerProduct.Product.Name} - {beerProduct.Id}");
                    var tapIndex = vm.ShowChooserPopup("Выберите кран для:\n" + beerProduct.Product.Name, stampData.Taps.Select(x => x.Name).ToList(), -1, ButtonWidth.Small);
                    // A chooser result of -1 returns to the item window with nothing saved.
                    if (tapIndex == -1) continue;

                    // A positive dish volume in litres is used directly as millilitres, so 0.5
                    // becomes 500; decimal.ToInt32 drops any fraction, so 0.3333 becomes 333.
                    var volumeInput = stampData.Dish.Volume > 0
                        ? new NumberInputDialogResult(decimal.ToInt32((stampData.Dish.Volume * millilitersInLiter).Value))
                        : vm.ShowInputDialog("Введите объем в мл\nДля позиции " + stampData.Dish.Name, InputDialogTypes.Quantity, 0) as NumberInputDialogResult;
                    // A non-numeric dialog result makes the as cast yield null, which leads to the
                    // else branch.
                    if (volumeInput is NumberInputDialogResult volume)
                    {
                        KegExternalDataObject itemObject = new KegExternalDataObject
                        {
                            OrderItemId = beerProduct.Id,
                            Dish = stampData.Dish,
                            Taps = stampData.Taps[tapIndex],
                            Volume = Math.Round(volume.Number * beerProduct.Amount / 1000, 3, MidpointRounding.AwayFromZero),
                            Count = beerProduct.Amount,
                            FirstVolume = volume.Number / 1000m,
                            ProductName = beerProduct.Size == null ? beerProduct.Product.Name : beerProduct.Product.Name + " " + beerProduct.Size.Name
                        };
                        // Removing and re-adding keeps a single entry per order item, moving it to
                        // the end of the list.
                        beerList.Remove(beer);
                        beerList.Add(itemObject);
                        var externalData = JsonConvert.SerializeObject(beerList);
                        IikoService.TryAddOrderExternalData("LanroVel_Draft", externalData, false, order, os);
                    }
                    else
                    {
                        // An item that already has an entry keeps it unchanged.
                        if (beerList.Any(x => x.OrderItemId.Equals(beerProduct.Id))) continue;

                        KegExternalDataObject itemObject = new KegExternalDataObject
                        {
                            OrderItemId = beerProduct.Id,
                            Dish = stampData.Dish,
                            Taps = null,
                            Volume = decimal.Zero,
                            Count = beerProduct.Amount,
                            FirstVolume = decimal.Zero,
                            ProductName = beerProduct.Size == null ? beerProduct.Product.Name : beerProduct.Product.Name + " " + beerProduct.Size.Name
                        };
                        beerList.Remove(beer);
                        beerList.Add(itemObject);
                        var externalData = JsonConvert.SerializeObject(beerList);
                        IikoService.TryAddOrderExternalData("LanroVel_Draft", externalData, false, order, os);
                    }
                }
                catch (Exception e)
                {
                    // An exception with the message "Закрыть" is ignored and the window opens
                    // again; any other is logged and ends the loop.
                    if (e.Message != "Закрыть")
                    {
                        PluginContext.Log.Error($"{e}");
                        break;
                    }
                }
            }
        }
    }
}
