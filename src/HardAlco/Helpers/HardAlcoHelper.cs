/*
 * Decides whether an order's strong-alcohol positions need sending and reports each position to
 * the external API. Positions come from non-deleted product items whose product is in the plugin's
 * dish list, and TryGetUnprocessedProducts compares them with the snapshot kept in the order's
 * external data. ValidateItem sends one position and sets HardAlcoHandling.IsUpdate so the caller
 * rewrites that snapshot. When a rejected send ends with a null answer, the item is reduced by one
 * or deleted through a new edit session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Get.Front.SoldaFen.ApiClients.LanroVelApiClient.DTOs;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.UI;

namespace Get.Front.SoldaFen.HardAlco.Helpers
{
	public class HardAlcoHelper
	{
		public const string ExtDataKeyHardAlco = "LanroVel_HardAlco";

		public static bool TryGetUnprocessedProducts(IOrder order, out List<object> products)
		{
			try
			{
				var hardAlcoOrderItems = GetActualStampsInfo(order);
				products = hardAlcoOrderItems.Cast<object>().ToList();
				var hasSnapshot = HardAlcoHandling.GetActualAlcoProducts(order).TryGetValue(order.Id, out var cacheProducts);
				// An open order whose current positions and snapshot each contain all of the
				// other's has nothing new to send.
				if (order.Status != OrderStatus.Closed
					&& cacheProducts != null
					&& hardAlcoOrderItems.All(x => cacheProducts.Contains(x))
					&& cacheProducts.All(x => hardAlcoOrderItems.Contains(x)))
				{
					return false;
				}
				// A closed or changed order is processed if it has positions now or had them in
				// the snapshot, so removals still get sent.
				return (hardAlcoOrderItems.Any() || hasSnapshot);

			}
			catch
			{
				products = null;
				return false;
			}
		}

		public static List<HardAlcoItem> GetActualStampsInfo(IOrder order)
		{
			var hardAlcoItems = new List<HardAlcoItem>();

			// Items are checked in parallel, so the shared list is guarded by a lock and its order
			// can differ between calls.
			Parallel.ForEach(order.Items.OfType<IOrderProductItem>().Where(x => !x.Deleted), item =>
			{
					if (LanroVelHandler.ProductData.LanroVelDishes.Any(x => x.Id.Equals(item.Product.Id)))
				{
					var hardAlcoItem = new HardAlcoItem
					{
						Id = item.Id,
						ProductId = item.Product.Id,
						Price = item.ResultSum,
						Quantity = item.Amount
					};
					lock (hardAlcoItems)
					{
						hardAlcoItems.Add(hardAlcoItem);
					}
				}
			});

			return hardAlcoItems;
		}

		public static void ValidateItem(IOrder order, HardAlcoItem item, HttpMethod method,
			IOperationService os = null, IViewManager vm = null)
		{
			PluginContext.Log.Info($"Отправка информации о позиции крепкого алкоголя {item.ProductId}. Метод {method.Method}");
			HardAlcoHandling.IsUpdate=true;
			var orderItem = order.Items.OfType<IOrderProductItem>().FirstOrDefault(x => x.Id == item.Id && !x.Deleted);
			var hardAlcoItem = new HardAlcoOrderItem
			{
				HardAlcoItem = item
			};

			// Without UI services or a live order item, the position is sent once and the response
			// is not checked.
			if (vm == null || os == null || orderItem == null)
			{
				SoldaFenPlugin.LanroVelApiClientInstance.ChangeHardAlcoItem(hardAlcoItem, item.Id.ToString(), order.Id.ToString(), order.FiscalChequeNumbers.Count, method);
				return;
			}
			bool? retryAnswer = true;
			while (retryAnswer == true)
			{
				var hardAlcoResponse = SoldaFenPlugin.LanroVelApiClientInstance.ChangeHardAlcoItem(hardAlcoItem, item.Id.ToString(), order.Id.ToString(), order.FiscalChequeNumbers.Count, method);

				if (hardAlcoResponse.Item1 == true)
				{
					break;
				}

				var cacheResponse = JsonConvert.DeserializeObject<CacheResponse>(hardAlcoResponse.Item2);
				PluginContext.Log.Info(
					$"Отправка информации завершилась неудачно. Причина: {cacheResponse.Message}." +
					$" Объект {item.Id} будет удален из заказа или изменено его количество в заказе");
				if (cacheResponse.UnblockingModeEnabled == true)
				{
					// The three-button popup is offered only for an added item that does not start
					// cooking at once.
					retryAnswer = (orderItem.Status == OrderItemStatus.Added && !orderItem.Product.ImmediateCookingStart) 
						? vm.ShowRetryIgnoreCancelPopup("Ошибка при обработке позиции крепкого алкоголя", cacheResponse.Message, "Повторить попытку", "Игнорировать", "Удалить\nпозицию")
						: vm.ShowRetryCancelPopup("Ошибка при обработке позиции крепкого алкоголя", cacheResponse.Message, "Повторить попытку", "Игнорировать");
				}
				else
				{
					vm.ShowErrorPopup(cacheResponse.Message??"");
					// Null leads to the removal step below, as does a null popup answer, while a
					// false answer only stops retrying.
					retryAnswer = null;
				}

				if (retryAnswer != true)
				{
					switch (retryAnswer)
					{
						case null:
							ApplyOrderItemChangesAfterCancel(order, item, os, orderItem);
							break;
					}
					break;
				}
			}
		}
		private static void ApplyOrderItemChangesAfterCancel(IOrder order, HardAlcoItem item, IOperationService os, IOrderProductItem orderItem)
		{
			var session = os.CreateEditSession();
			// Only a new order with the item still in Added status is edited: for example, a
			// quantity of 3 becomes 2, while a quantity of 1 deletes the item.
			if (order.Status == OrderStatus.New && orderItem.Status == OrderItemStatus.Added)
			{
				if(item.Quantity > 1 && orderItem.Amount > 1)
				{
					// The order is fetched again so the edit works on its current state.
					order = os.GetOrderById(order.Id);
					session.ChangeOrderCookingItemAmount(item.Quantity - 1, orderItem as IOrderCookingItemStub, order);
				}
				else
				{
					order = os.GetOrderById(order.Id);
					session.DeleteOrderItem(order, orderItem);
				}
			}
			if (session.HasChanges)
			{
				os.SubmitChanges(session, LanroVelHandler.Credentials);
			}
		}
	}
}
