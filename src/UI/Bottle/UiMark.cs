/*
 * Repeats a cycle for one order: show the list of marked items, open the scan dialog for the
 * chosen one, write its mark into the order, then show the list again. SelectedItemMarkId is reset
 * before each list showing and read after it closes, and Guid.Empty ends the loop.
 */
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Get.Front.SoldaFen.ApiClients.LanroVelApiClient.DTOs;
using Get.Front.SoldaFen.Services.IikoServices;
using Get.Front.SoldaFen.Services.IikoServices.Models;
using Get.Front.SoldaFen.UI;
using Newtonsoft.Json;

namespace Get.Front.SoldaFen.UI.Bottle
{
	internal class UiMark
	{
		/// <summary>
		/// Read after the list dialog closes. Guid.Empty means no item was chosen.
		/// </summary>
		public static Guid SelectedItemMarkId = Guid.Empty;

		/// <summary>
		/// Returns the same object it received. The scan dialog writes its result into that object
		/// on OK.
		/// </summary>
		public static MarkingProductExternalDataObject ShowScanningWpf(MarkingProductExternalDataObject itemMarkInfo, IOrder order, IOperationService os)
		{
			ShowScanningUi(itemMarkInfo, order, os);
			return itemMarkInfo;
		}

		private static void ShowScanningUi(MarkingProductExternalDataObject itemMarkInfo, IOrder order, IOperationService os)
		{
			PluginContext.Log.Info($"Вызов окна для сканирования марки маркированной продукции {itemMarkInfo.ProductName} - {itemMarkInfo.OrderItemId}");
			UiDispatcher.DispatcherCallback(delegate
			{
				new ScanMark(itemMarkInfo, order, os)
				{
					Topmost = true
				}.ShowDialog();
			});
			// The text "Закрыть" is what ShowLanroVelItemsWpf catches to show the list again.
			// Changing it ends that loop.
			if (string.IsNullOrEmpty(itemMarkInfo.Cis))
			{
				throw new Exception("Закрыть");
			}
		}

		public static void ShowLanroVelItemsWpf(List<MarkingProductExternalDataObject> itemsMarks, IViewManager vm, IOperationService os, IOrder order)
		{
			while (true)
			{
				try
				{
					PluginContext.Log.Info("Вызов окна для отображения маркированных продуктов " + JsonConvert.SerializeObject(itemsMarks));
					IOrder updatedOrder;
					SelectedItemMarkId = Guid.Empty;
					// The order is fetched again on each pass so the item list uses its current
					// state.
					order = os.TryGetOrderById(order.Id);
					// Only undeleted product items whose product is in the marking product list
					// are passed to the list window.
					List<IOrderProductItem> beerItems = (from x in order.Items.OfType<IOrderProductItem>()
						where !x.Deleted && LanroVelHandler.ProductData.MarkingProducts.Select((MarkingProduct z) => z.Id).Contains(x.Product.Id)
						select x).ToList();
					UiDispatcher.DispatcherCallback(delegate
					{
						new LanroVelItems(itemsMarks, beerItems)
						{
							Topmost = true
						}.ShowDialog();
					});
					if (SelectedItemMarkId == Guid.Empty)
					{
						break;
					}
					updatedOrder = os.TryGetOrderById(order.Id);
					// First throws if no mark entry has the chosen id; the catch logs it and the
					// loop ends.
					MarkingProductExternalDataObject itemMarkInfo = itemsMarks.First((MarkingProductExternalDataObject x) => x.OrderItemId == SelectedItemMarkId);
					ShowScanningWpf(itemMarkInfo, updatedOrder, os);
					// Reached only when the dialog left a code on the item.
					IikoService.AddOrUpdateOrderMarkInfo(updatedOrder, itemMarkInfo, os);
				}
				catch (Exception ex)
				{
					// Any other exception is logged and ends the loop. After "Закрыть" the mark is
					// not written to the order.
					if (ex.Message != "Закрыть")
					{
						PluginContext.Log.Error($"{ex}");
						break;
					}
				}
			}
		}
	}
}
