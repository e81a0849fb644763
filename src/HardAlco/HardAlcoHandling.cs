using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using Get.Front.SoldaFen.ApiClients.LanroVelApiClient.DTOs;
using Get.Front.SoldaFen.HardAlco.Helpers;
using Get.Front.SoldaFen.Interfaces;
using Get.Front.SoldaFen.Services.IikoServices;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Screens;

namespace Get.Front.SoldaFen.HardAlco
{
	public class HardAlcoHandling : IHandling
	{
		public static Dictionary<Guid, List<HardAlcoItem>> _orderItems = new Dictionary<Guid, List<HardAlcoItem>>();

		public static bool IsUpdate = false;

		public void Processing(IOrder order, IEnumerable<object> products)
		{
			// Changes made by the plugin itself re-enter this handler, so it returns at once
			// while the flag is set. This is checked before the try, so only the call that set
			// the flag clears it: it is set before the other early returns, and the outer finally
			// always clears it.
			if (LanroVelHandler.IsChangedByPlugin)
				return;

			try
			{
				LanroVelHandler.IsChangedByPlugin = true;

				if (order is IDeliveryOrder)
					return;

				if (order.StornedOrderId != null && SoldaFenPlugin.CurrentScreen is IClosedOrderScreen)
				{
					Thread.Sleep(millisecondsTimeout: 500);
				}

				var orderProducts = products.OfType<HardAlcoItem>().ToList();
				var hardAlcoOrderItems = new List<HardAlcoItem>();
				// Replaces the shared static map with the snapshot stored on this order. The map
				// is empty, never null, when nothing is stored or the data cannot be read.
				_orderItems = GetActualAlcoProducts(order);

				// Returns only when the order has no stored snapshot and no alcohol products were
				// passed in.
				if (!_orderItems.TryGetValue(order.Id, out hardAlcoOrderItems) && !orderProducts.Any())
				{
					return;
				}

				var items = HardAlcoHelper.GetActualStampsInfo(order);

				// TryGetValue leaves the list null on a miss.
				if (hardAlcoOrderItems == null)
				{
					hardAlcoOrderItems = new List<HardAlcoItem>();
				}

				// A duplicate item Id throws here, and the outer catch logs it.
				var orderItemsDict = hardAlcoOrderItems.ToDictionary(x => x.Id);

				PluginContext.Log.Info($"Найдены изменения в составе ЕГАИС позиций для заказа {order.Number}({order.Id})");

				PluginContext.Operations.
					TryEditCurrentOrder((obj) =>
				{
					try
					{

						foreach (var item in items)
						{
							PluginContext.Log.Info($"Старт обработки крепкого алкоголя для позиции {item.ProductId}");
							// Sends only new items and items whose quantity differs from the
							// snapshot; unchanged items are skipped.
							if (orderItemsDict.TryGetValue(item.Id, out var hardAlcoItem))
							{
								if (hardAlcoItem.Quantity != item.Quantity)
								{
									HardAlcoHelper.ValidateItem(order, item, HttpMethod.Put, obj.Item2, obj.Item3);
								}
							}
							else
							{
								HardAlcoHelper.ValidateItem(order, item, HttpMethod.Put, obj.Item2, obj.Item3);
							}
						}
						// Items in the snapshot but no longer in the order are reported with
						// Delete.
						foreach (var id in orderItemsDict.Keys.Except(items.Select(i => i.Id)).ToList())
						{
							if (orderItemsDict.TryGetValue(id, out var hardAlcoItem))
							{
								HardAlcoHelper.ValidateItem(order, hardAlcoItem, HttpMethod.Delete, obj.Item2, obj.Item3);
							}
						}
					}
					catch (Exception e)
					{
						PluginContext.Log.Error($"{e}");
						// Items after the failed one were not sent, so the snapshot is kept as it
						// was and the next change sends the differences again.
						IsUpdate = false;
					}
					finally
					{
						// IsUpdate is set only when ValidateItem ran and nothing failed, so the
						// snapshot is rewritten only after the sends.
						if (IsUpdate)
						{
							if (_orderItems.ContainsKey(order.Id))
							{
								_orderItems.Remove(order.Id);
							}

							_orderItems.Add(order.Id, items);
							// The order is read again before its external data is written.
							order = obj.Item2.GetOrderById(order.Id);
							var jsonData = JsonConvert.SerializeObject(_orderItems);
							IikoService.TryAddOrderExternalData(HardAlcoHelper.ExtDataKeyHardAlco, jsonData, false, order, obj.Item2);
						}
					}
				});
			}
			catch (Exception ex)
			{
				// Cancellations and unsupported edits end processing without a log entry.
				if (ex is OperationCanceledException || ex is NotSupportedException)
				{
					return;
				}
				PluginContext.Log.Error("Ошибка в процессинге крепкого алкоголя - " + ex.Message);
			}
			finally
			{
				LanroVelHandler.IsChangedByPlugin = false;
				IsUpdate = false;
			}
		}

		public static Dictionary<Guid, List<HardAlcoItem>> GetActualAlcoProducts(Resto.Front.Api.Data.Orders.IOrder order)
		{
			try
			{
				var alcoProducts = IikoService.TryGetExternalData<Dictionary<Guid, List<HardAlcoItem>>>(order, HardAlcoHelper.ExtDataKeyHardAlco);
				return alcoProducts ?? new Dictionary<Guid, List<HardAlcoItem>>();
			}
			catch (Exception e)
			{
				PluginContext.Log.Warn("Ошибка в получение данных о продуктах крепкого алкоголя: " + e.Message);
				return new Dictionary<Guid, List<HardAlcoItem>>();
			}
		}

	}
}
