/*
 * Checks an order's strong-drink items before it is sent. In a delivery order, any such item or
 * any keg beer cancels the operation by throwing. Otherwise, stamp information is saved for each
 * newly created item through LanroVelHandler. A failed save is logged and sets
 * LanroVelHandler.IsDeletingItem rather than stopping the loop.
 */
using System;
using System.Linq;
using Get.Front.SoldaFen.Models.DTOs;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;

namespace Get.Front.SoldaFen.Models.Helpers
{
	public abstract class LanroVelHandling
	{
		/// <summary>
		/// Обработать позиции "Крепкие напитки" до отправки заказа
		/// </summary>
		/// <param name="orderInfo">Данные всего заказа и необходимые сервисы plugin'a</param>
		public static void ProcessingHardDrinks((IOrder Order, IOperationService OperationService, IViewManager ViewManager) orderInfo)
		{
			// Reads the order again by id; if the order is not found, processing ends without
			// error.
			var order = PluginContext.Operations.TryGetOrderById(orderInfo.Order.Id);
			if (order == null) return;
			var orderNum = order.Number;
			var orderId = order.Id;
			PluginContext.Log.Info($"Processing Hard drinks in order - {orderNum}({orderId})");

			// Only the created list is stamped below; the prepared list matters only in the
			// delivery check.
			var (lanroVelPreparedItems, lanroVelCreatedItems) = LanroVelHandler.GetLanroVelProductsInfo(order, false, orderInfo.OperationService);
			#region Запретить продавать пиво в доставке.
			if (SoldaFenPlugin.IsDeliveryOrder)
			{
				var deleteKegsBeer = order.Items.OfType<IOrderProductItem>().
					Where(i => i.Deleted == false).
					Where(x => LanroVelHandler.KegsBeer.Any(y => y.Dish.Id == x.Product.Id)).
					ToList();
				// Any one non-empty list is enough to cancel; for example, a single keg beer item
				// with no stamped items still throws.
				if (lanroVelCreatedItems.Count != 0 || lanroVelPreparedItems.Count != 0 || deleteKegsBeer.Count != 0)
					throw new OperationCanceledException($"Запрещено продавать алкоголь в доставке.\nНеобходимо удалить из заказа позиции:\n{(lanroVelCreatedItems.Count == 1 ? lanroVelCreatedItems.First().Product.Name : string.Join(", ", lanroVelCreatedItems.Select(x => x.Product.Name)))}." +
						$"{string.Join(", ", deleteKegsBeer.Select(x => x.Product.Name))}");
			}
			#endregion

			foreach (var unprocessedItem in lanroVelCreatedItems)
			{
				// Re-read on each pass so every save receives the order state left by the previous
				// save.
				order = PluginContext.Operations.GetOrderById(order.Id);

				// First throws if the product is absent from LanroVelProducts; created items are
				// expected to come only from that list.
				var lanroVelProductInfo = LanroVelHandler.LanroVelProducts.First(x => x.Id == unprocessedItem.Product.Id);
				var orderItemStampInfo = new ItemStampInfo(unprocessedItem, lanroVelProductInfo);

				try
				{
					LanroVelHandler.AddOrUpdateOrderStampInfo(order, orderItemStampInfo, orderInfo.OperationService);
				}
				catch (Exception error)
				{
					var errorMessage = LanroVelHandler.GetErrorMessage(error);
					PluginContext.Log.Error($"Ошибка при сохранении марки для позиции {unprocessedItem.Product.Name}: {errorMessage}");

					// Sets a shared static flag, and the loop moves on to the next item.
					LanroVelHandler.IsDeletingItem = true;
				}
			}
		}
	}
}
