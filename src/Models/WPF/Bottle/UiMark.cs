/*
 * Runs the marking flow for an order. It repeatedly shows a list of beer and marked items, opens
 * the scan window for the picked item and saves the result on the order, until the list closes
 * without a pick. The static SelectedItemMarkId carries the pick out of the list window. An
 * exception with the message "Закрыть" carries an abandoned scan back to the loop.
 */
using Get.Front.SoldaFen.Models.DTOs;
using Get.Front.SoldaFen.Models.Helpers;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Get.Front.SoldaFen.Models.WPF.Bottle
{
    class UiMark
    {
        /// <summary>
        /// Reset to Guid.Empty before each list dialog. A non-empty value afterwards is read as the
        /// order item id to scan.
        /// </summary>
        public static Guid SelectedItemMarkId = Guid.Empty;

        /// <summary>
        /// Returns the same object it was given, as updated in place by the scan window.
        /// </summary>
        public static MarkingProductExternalDataObject ShowScanningWpf(MarkingProductExternalDataObject itemMarkInfo)
        {
            ShowScanningUi(itemMarkInfo);
            return itemMarkInfo;
        }

        private static void ShowScanningUi(MarkingProductExternalDataObject itemMarkInfo)
        {
            PluginContext.Log.Info($"Вызов окна для сканирования кода маркировки маркированной продукции {itemMarkInfo.ProductName} - {itemMarkInfo.OrderItemId}");
            UiDispatcher.DispatcherCallback(() => new ScanMark(itemMarkInfo) { Topmost = true }.ShowDialog());
            // An empty Cis after the dialog means no code was accepted. The exception keeps the
            // caller from saving, and ShowLanroVelItemsWpf recognises it by its message.
            if (String.IsNullOrEmpty(itemMarkInfo.Cis))
                throw new Exception("Закрыть");
            return;
        }

        public static void ShowLanroVelItemsWpf(List<MarkingProductExternalDataObject> itemsMarks, IViewManager vm, IOperationService os, IOrder order)
        {
            bool showItems = true;
            while (showItems)
            {
                try
                {
                    PluginContext.Log.Info("Вызов окна для отображения маркированных продуктов " + JsonConvert.SerializeObject(itemsMarks));
                    SelectedItemMarkId = Guid.Empty;
                    // The order is reloaded on every pass, so the list reflects what the previous
                    // pass saved.
                    order = os.TryGetOrderById(order.Id);
                    // Listed items are not deleted, and either belong to a category in
                    // SoldaFenPlugin.BeerCategory or have a product id found among the marking
                    // products.
                    var beerItems = order.Items.OfType<IOrderProductItem>().Where(x => !x.Deleted && ((x.Product.Category != null && SoldaFenPlugin.BeerCategory.Contains(x.Product.Category.Id)) || LanroVelHandler.ProductData.MarkingProducts.Select(z => z.Id).Contains(x.Product.Id))).ToList();
                    UiDispatcher.DispatcherCallback(() => new LanroVelItems(itemsMarks, beerItems) { Topmost = true }.ShowDialog());
                    if (SelectedItemMarkId != Guid.Empty)
                    {
                        order = os.TryGetOrderById(order.Id);
                        // First throws when no entry has that id, and the catch below then ends
                        // the loop.
                        var itemScan = itemsMarks.First(x => x.OrderItemId == SelectedItemMarkId);

                        ShowScanningWpf(itemScan);
                        BeerHelper.AddOrUpdateOrderMarkInfo(order, itemScan, os);
                        // Goes back to show the list again with the updated mark.
                        continue;
                    }
                    else
                    {
                        showItems = false;
                        break;
                    }
                }
                catch (Exception e)
                {
                    var message = LanroVelHandler.GetErrorMessage(e);
                    // The abandoned-scan message returns to the list. Any other error ends the
                    // loop.
                    if (message == "Закрыть")
                        continue;
                    showItems = false;
                    break;
                }
            }
        }
    }
}
