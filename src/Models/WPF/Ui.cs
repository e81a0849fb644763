/*
 * Runs the interactive loop for assigning taps and volumes to the beer items of an order. Each
 * pass reloads the order, shows LanroVelItems on the UI dispatcher and reads the chosen item id
 * back from the static SelectedItemStampId, which the window's click handlers set. For a chosen
 * item it asks for a tap, takes the volume from the dish or from an input dialog, rebuilds that
 * item's KegExternalDataObject, writes the whole list into the order's external data and reopens
 * the list. The loop ends when the window closes without a selection, or when the catch block gets
 * any message other than the one it checks.
 */
namespace Get.Front.SoldaFen.Models.WPF
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;

    using Get.Front.SoldaFen.Models.DTOs;
    using Get.Front.SoldaFen.Models.Helpers;

    using Newtonsoft.Json;

    using Resto.Front.Api;
    using Resto.Front.Api.Data.Common;
    using Resto.Front.Api.Data.Orders;
    using Resto.Front.Api.Data.View;
    using Resto.Front.Api.UI;

    internal class Ui
    {
        #region Static Fields

        /// <summary>
        /// Cleared before each window opens; a value other than Guid.Empty after the dialog closes
        /// means a row was clicked.
        /// </summary>
        public static Guid SelectedItemStampId = Guid.Empty;

        #endregion

        #region Public Methods and Operators

        public static void ShowLanroVelItemsWPF(List<KegExternalDataObject> beerList, IViewManager vm, IOperationService os, IOrder order)
        {
            // Converts between millilitres and the stored values: 500 entered gives FirstVolume
            // 500 / 1000 = 0.5, and a dish volume of 0.5 gives 500.
            int volumeMultipler = 1000;

            while (true)
            {
                try
                {
                    PluginContext.Log.Info($@"Вызов окна для отображения пивных позциий {JsonConvert.SerializeObject(beerList)}");
                    // Must be reset before the window is shown, otherwise a selection from an
                    // earlier pass would be read again after a plain close.
                    SelectedItemStampId = Guid.Empty;

                    // свежий заказ
                    order = os.TryGetOrderById(order.Id);

                    // список пивных позиций заказа
                    List<IOrderProductItem> beerItems = order.Items.OfType<IOrderProductItem>().Where(x => !x.Deleted && LanroVelHandler.ProductData.KegsBeer.Any(y => y.Dish.Id.Equals(x.Product.Id))).ToList();

                    // Dispatcher.Invoke runs synchronously and ShowDialog blocks, so the next line
                    // runs only after the window closes. With no current Application nothing is
                    // shown, the id stays empty and the loop ends.
                    UiDispatcher.DispatcherCallback(() =>
                    {
                        new LanroVelItems(beerList, beerItems)
                        {
                            WindowStartupLocation = WindowStartupLocation.CenterScreen,
                            Topmost = true,
                        }.ShowDialog();
                    });
                    if (SelectedItemStampId == Guid.Empty)
                    {
                        // сигнал о выходе из окна без выбора и обработки
                        break;
                    }

                    // свежий заказ
                    order = os.TryGetOrderById(order.Id);

                    // ExternalDataObject с пивной позицией
                    var beer = beerList.First(x => x.OrderItemId == SelectedItemStampId);

                    // выбранная позицию из заказа
                    IOrderProductItem beerProduct = order.Items.OfType<IOrderProductItem>().FirstOrDefault(x => x.Id.Equals(SelectedItemStampId));

                    // ExternalDataObject c набором с кранами для пива
                    var kegBeer = LanroVelHandler.ProductData.KegsBeer.FirstOrDefault(x => x.Dish.Id == beer.Dish.Id);
                    PluginContext.Log.Info($@"Выбрана позиция {beerProduct.Product.Name} - {beerProduct.Id}");
                    PluginContext.Log.Info($@"Выбор крана для позиции в заказе: {beerProduct.Product.Name} - {beerProduct.Id}");
                    // Offers every tap of the matching keg set. -1 is passed as the preselected
                    // index, and a -1 result is taken as no tap chosen, which reopens the list
                    // without changes.
                    int chosenTapIndex = vm.ShowChooserPopup("Выберите кран для:\n" + beerProduct.Product.Name,
                                                             kegBeer.Taps.Select(x => x.Name).ToList(),
                                                             -1,
                                                             ButtonWidth.DefaultWidth);
                    if (chosenTapIndex == -1)
                    {
                        continue;
                    }

                    NumberInputDialogResult volume;
                    // A positive dish volume is used directly instead of asking. The input dialog
                    // result is cast with as, so any result that is not a number input gives null
                    // and skips the update below.
                    if (kegBeer.Dish.Volume > 0)
                    {
                        volume = new NumberInputDialogResult(decimal.ToInt32((kegBeer.Dish.Volume * volumeMultipler)!.Value));
                    }
                    else
                    {
                        volume = vm.ShowInputDialog("Введите объем в мл\nДля позиции " + kegBeer.Dish.Name, InputDialogTypes.Integer, 0) as NumberInputDialogResult;
                    }

                    if (volume != null)
                    {
                        // Volume is the total for all portions rounded to three places: 500 with
                        // Amount 2 gives 500 * 2 / 1000 = 1.000, while FirstVolume keeps one
                        // portion, 0.5. The size name is appended to the product name when
                        // present.
                        var beerObj = new KegExternalDataObject
                        {
                            OrderItemId = beerProduct.Id,
                            Dish = kegBeer.Dish,
                            Taps = kegBeer.Taps[chosenTapIndex],
                            Volume = Math.Round((decimal)volume.Number * beerProduct.Amount / volumeMultipler, 3, MidpointRounding.AwayFromZero),
                            Count = beerProduct.Amount,
                            FirstVolume = (decimal)volume.Number / volumeMultipler,
                            ProductName = beerProduct.Size != null ? beerProduct.Product.Name + @" " + beerProduct.Size.Name : beerProduct.Product.Name,
                        };

                        // The old entry is replaced and the whole list is written under
                        // "LanroVel_KegsBeer". The edited item moves to the end of the list.
                        beerList.Remove(beer);
                        beerList.Add(beerObj);
                        var externalData = JsonConvert.SerializeObject(beerList);
                        LanroVelHelper.TryAddOrderExternalData("LanroVel_KegsBeer", externalData, false, order, os);

                        // Reopens the list so the updated row and its new status are shown.
                        continue;
                    }

                    if (!beerList.Any(x => x.OrderItemId.Equals(beerProduct.Id)))
                    {
                        var beerObj = new KegExternalDataObject
                        {
                            OrderItemId = beerProduct.Id,
                            Dish = kegBeer.Dish,
                            Taps = null,
                            Volume = decimal.Zero,
                            Count = beerProduct.Amount,
                            FirstVolume = 0,
                            ProductName = beerProduct.Size != null ? beerProduct.Product.Name + @" " + beerProduct.Size.Name : beerProduct.Product.Name,
                        };

                        beerList.Remove(beer);
                        beerList.Add(beerObj);
                        var externalData = JsonConvert.SerializeObject(beerList);
                        LanroVelHelper.TryAddOrderExternalData("LanroVel_KegsBeer", externalData, false, order, os);
                    }
                }
                catch (Exception e)
                {
                    // The loop goes on only when LanroVelHandler.GetErrorMessage returns "Закрыть" for
                    // the exception. Any other message ends it.
                    if (LanroVelHandler.GetErrorMessage(e) != "Закрыть")
                    {
                        break;
                    }
                }
            }
        }

        #endregion
    }
}
