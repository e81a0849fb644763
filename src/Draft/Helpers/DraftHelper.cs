/*
 * Keeps the draft-beer records stored as JSON in an order's external data under one key in step
 * with the order's draft-beer items, which are product items whose product id matches a dish in
 * LanroVelHandler.ProductData.KegsBeer. ProcessingBeerProducts drops records whose item is gone
 * and adds a record for each beer item that lacks one, through AddOrUpdateOrderStampInfo.
 * CheckKegsInOrder runs that step first, then checks that every beer item has a record with a
 * matching count, a chosen tap and a nonzero volume. If not, it shows a popup and an item window,
 * and throws if taps or volumes are still missing afterwards.
 */
using Get.Front.SoldaFen.ApiClients.LanroVelApiClient.DTOs;
using Get.Front.SoldaFen.Services.IikoServices;
using Get.Front.SoldaFen.Services.IikoServices.Models;
using Get.Front.SoldaFen.Services.IntegrationServices.Sentry;
using Get.Front.SoldaFen.Services.IntegrationServices.Sentry.Enums;
using Get.Front.SoldaFen.UI;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Get.Front.SoldaFen.Draft.Helpers
{
	// ReSharper disable once InconsistentNaming
	public class DraftHelper
	{
		/// <summary>
		/// External-data key under which the serialized List&lt;KegExternalDataObject&gt; is read
		/// and written by every method here.
		/// </summary>
		public const string ExtDataKeyForDraft = "LanroVel_Draft";

		/// <summary>
		/// Item1 is the order, Item2 the operation service used for reads and writes, and Item3 the
		/// view manager. A null Item3 skips the popup and the window, but the final check can still
		/// throw.
		/// </summary>
		public static void CheckKegsInOrder((IOrder, IOperationService, IViewManager) obj)
		{
			try
			{
				// The Sentry scope is disposed when the method exits, including when it exits by
				// exception.
				using var sentry = new Sentry();

				// With no draft-beer catalogue loaded there is nothing to match items against.
				if (LanroVelHandler.ProductData.KegsBeer is null)
					return;

				// Reconciles the stored records first, so the list read next already reflects
				// added and removed items.
				ProcessingBeerProducts(obj);

				var kegsList = IikoService.TryGetExternalData<List<KegExternalDataObject>>(obj.Item1, ExtDataKeyForDraft, obj.Item2)
							   ?? new List<KegExternalDataObject>();

				// Returns early only when the order has no non-deleted beer items and no stored
				// records at all.
				if (!LanroVelHandler.ProductData.KegsBeer.Where(x => obj.Item1.Items.OfType<IOrderProductItem>().Where(i => !i.Deleted)
																  .Any(y => y.Product.Id == x.Dish.Id)).ToList().Any()
				    && !kegsList.Any())
					return;

				// Reloads the order by id so later reads see it as it stands after
				// ProcessingBeerProducts.
				obj.Item1 = obj.Item2.GetOrderById(obj.Item1.Id);

				var beerItems = obj.Item1.Items.OfType<IOrderProductItem>().Where(x => !x.Deleted
				                                                                       && LanroVelHandler.ProductData.KegsBeer.Any(y
					                                                                       => y.Dish.Id.Equals(x.Product.Id)))
					.ToList();

				sentry.SetOrderTags(obj.Item1);
				sentry.AddOrderBeerItemsToScope(beerItems);
				sentry.AddMarkingProductsListToScope(new List<KegExternalDataObject>(kegsList));

				var orderTags = new Dictionary<string, string>
				{
					{ "Number", obj.Item1.Number.ToString() },
					{ "Id", obj.Item1.Id.ToString() },
					{ "Items Count", obj.Item1.Items.Count.ToString() },
					{ "Order sum", obj.Item1.ResultSum.ToString(CultureInfo.CurrentCulture) },
					{ "ExtData", obj.Item2.TryGetOrderExternalDataByKey(obj.Item1, ExtDataKeyForDraft) }
				};

				sentry.AddBreadcrumb(orderTags, "Start CheckKegsInOrder", BreadcrumbType.Default, BreadcrumbCategory.Auth,
					BreadcrumbLevel.Info);

				PluginContext.Log.Info("Старт метода для проверки выбраных кранов и введеных объемов");

				// Stored records whose OrderItemId is not among the current beer items trigger a
				// cleanup and a Sentry message.
				if (kegsList.Any(x => !beerItems.Select(s => s.Id).Contains(x.OrderItemId)))
				{
					// Iterates over a ToArray snapshot so records can be removed from kegsList
					// inside the loop. Only records whose item is absent or deleted from the order
					// are removed here.
					foreach (var item in kegsList.ToArray().Where(x =>
						         !obj.Item1.Items.Where(y => !y.Deleted).Select(s => s.Id).Contains(x.OrderItemId)))
					{
						PluginContext.Log.Info($"Для удаления найден объект {item.ProductName} - {item.OrderItemId}");

						var data = new Dictionary<string, string> { { "KegItem", JsonConvert.SerializeObject(item) } };
						sentry.AddBreadcrumb(data, $"Для удаления найден объект {item.ProductName} - {item.OrderItemId}",
							BreadcrumbType.Debug, BreadcrumbCategory.Log, BreadcrumbLevel.Warning);
						if (kegsList.Contains(item))
							kegsList.Remove(item);
					}

					obj.Item1 = obj.Item2.GetOrderById(obj.Item1.Id);
					var jsonData = JsonConvert.SerializeObject(kegsList);
					IikoService.TryAddOrderExternalData(ExtDataKeyForDraft, jsonData, false, obj.Item1, obj.Item2);

					sentry.CaptureMessage("В заказе были найдены неудаленные кеги!", BreadcrumbLevel.Info);
				}

				// Везде выбран кран и объем пролива
				if (beerItems.Any(x =>
					    !kegsList.Select(s => s.OrderItemId).Contains(x.Id)
					    || !kegsList.First(y => y.OrderItemId.Equals(x.Id)).Count.Equals(x.Amount))
				    || kegsList.Any(y => y.Taps is null || y.Volume.Equals(decimal.Zero)))
				{
					obj.Item1 = obj.Item2.GetOrderById(obj.Item1.Id);
					PluginContext.Log.Info("Не для всех позиций введен объем пролива!");
					obj.Item3?.ShowOkPopup("Внимание!", "Не для всех позиций введен объем пролива!");

					// Re-read before and after the window so the check below runs on whatever list
					// is stored once the window closes.
					kegsList = IikoService.TryGetExternalData<List<KegExternalDataObject>>(obj.Item1, ExtDataKeyForDraft,
						           obj.Item2)
					           ?? new List<KegExternalDataObject>();

					if (obj.Item3 is not null)
						Ui.ShowLanroVelItemsWPF(kegsList, obj.Item3, obj.Item2, obj.Item1);

					kegsList = IikoService.TryGetExternalData<List<KegExternalDataObject>>(obj.Item1, ExtDataKeyForDraft,
						           obj.Item2)
					           ?? new List<KegExternalDataObject>();

					// This second check covers only taps and volumes, not counts. Missing values
					// cancel the operation with OperationCanceledException.
					if (kegsList.Any(x => x.Taps is null || x.Volume == decimal.Zero))
					{
						sentry.AddBreadcrumb(null, "Не для всех позиций пива выбран кран!", BreadcrumbType.Error,
							BreadcrumbCategory.Log, BreadcrumbLevel.Warning);
						var ex = new OperationCanceledException("Не для всех позиций пива выбран кран!");
						sentry.CaptureException(ex, "Не для всех позиций пива выбран кран!");
						throw ex;
					}
				}
			}
			catch (Exception e)
			{
				// Every exception is logged and rethrown unchanged to the caller.
				PluginContext.Log.Error(e.Message ?? "");
				throw;
			}
		}

		/// <summary>
		/// Sets LanroVelHandler.IsChangedByPlugin while it writes external data and clears it on
		/// each normal exit.
		/// </summary>
		public static void ProcessingBeerProducts((IOrder, IOperationService, IViewManager) tuple)
		{
			var order = PluginContext.Operations.TryGetOrderById(tuple.Item1.Id);

			if (order is null)
				return;

			if (!TryFindDraftProductsInOrder(order, out var kegsBeer))
				return;

			PluginContext.Log.Info($"Старт обработки разливных пивных позиций в заказе - {order.Number}({order.Id})");

			LanroVelHandler.IsChangedByPlugin = true;

			if (!TryFindDraftProductsInOrder(order, out kegsBeer))
			{
				PluginContext.Log.Info("Пивных позиций не найдено");
				LanroVelHandler.IsChangedByPlugin = false;
				return;
			}

			var beerItems = kegsBeer.OfType<IOrderProductItem>().ToList();

			var kegsList = IikoService.TryGetExternalData<List<KegExternalDataObject>>(tuple.Item1, ExtDataKeyForDraft,
				               tuple.Item2)
			               ?? new List<KegExternalDataObject>();

			PluginContext.Log.Info("Пивные позиции в заказе " + JsonConvert.SerializeObject(kegsList));

			// From here the order is reloaded by id after each external-data write so the next
			// step works on current data.
			order = tuple.Item2.GetOrderById(order.Id);

			if (kegsList.Any(x => !beerItems.Select(y => y.Id).Contains(x.OrderItemId)))
			{
				// Removes records whose item is not a current, non-deleted beer item, then saves
				// the shortened list.
				foreach (var item in kegsList.ToArray().Where(x => !beerItems.Select(y => y.Id).Contains(x.OrderItemId)))
				{
					PluginContext.Log.Info($"Найдена лишняя позиция для удаления: {item.ProductName} - {item.OrderItemId}");

					if (kegsList.Contains(item))
						kegsList.Remove(item);
				}

				var jsonData = JsonConvert.SerializeObject(kegsList);
				IikoService.TryAddOrderExternalData(ExtDataKeyForDraft, jsonData, false, order, tuple.Item2);
				order = tuple.Item2.GetOrderById(order.Id);
			}

			// A failure on one item is logged and sets IsDeletingItem, and the loop moves on to
			// the next item.
			foreach (var beer in beerItems)
			{
				try
				{
					var kegsBeerDraft = LanroVelHandler.ProductData.KegsBeer.FirstOrDefault(x => x.Dish.Id == beer.Product.Id);

					PluginContext.Log.Info(
						$"Старт обработки позиции {kegsBeerDraft?.Dish}");

					order = tuple.Item2.GetOrderById(order.Id);

					AddOrUpdateOrderStampInfo(order, beer, tuple.Item2, kegsBeerDraft);
				}
				catch (Exception e)
				{
					PluginContext.Log.Info($"{e}");
					LanroVelHandler.IsDeletingItem = true;
				}
			}

			LanroVelHandler.IsChangedByPlugin = false;
		}

		/// <summary>
		/// Returns true if the order has non-deleted beer items or a non-empty stored list.
		/// kegsBeer holds only the beer items, and it is null when an exception is caught.
		/// </summary>
		public static bool TryFindDraftProductsInOrder(IOrder order, out List<object> kegsBeer)
		{
			try
			{
				var beerItems = order.Items.OfType<IOrderProductItem>().Where(i => !i.Deleted)
					.Where(y => LanroVelHandler.ProductData.KegsBeer.Any(x => y.Product.Id == x.Dish.Id)).ToList();

				kegsBeer = beerItems.Cast<object>().ToList();

				return beerItems.Any()
				       || IikoService.TryGetExternalData<List<KegExternalDataObject>>(order, ExtDataKeyForDraft, null)
					       ?.Any() == true;
			}
			catch (Exception e)
			{
				PluginContext.Log.Error($"Ошибка при попытке найти позиции разливного пива в заказе {order.Number}: {e.Message}");
				kegsBeer = null;
				return false;
			}
		}

		/// <summary>
		/// Only adds a record for beer when none exists for its item id; existing records are left
		/// unchanged. When kegsBeer is null, nothing is read or written.
		/// </summary>
		public static void AddOrUpdateOrderStampInfo(IOrder order, IOrderProductItem beer,
			IOperationService operationService, KegsBeer kegsBeer = null)
		{
			try
			{
				// This flag is cleared in the finally block, so it is false on return even when
				// the caller had set it.
				LanroVelHandler.IsChangedByPlugin = true;
				var kegsList = new List<KegExternalDataObject>();
				PluginContext.Log.Info($"Сoхранение extData для заказа {order.Number}");

				if (kegsBeer is not null)
				{
					order = operationService.GetOrderById(order.Id);
					kegsList = IikoService.TryGetExternalData<List<KegExternalDataObject>>(order, ExtDataKeyForDraft,
						           operationService)
					           ?? new List<KegExternalDataObject>();

					order = operationService.GetOrderById(order.Id);

					if (kegsList.FirstOrDefault(x => x.OrderItemId == beer.Id) is null)
					{
						var productName = PluginContext.Operations.TryGetProductById(kegsBeer.Dish.Id)?.Name;

						// A tap is preselected only when the dish has exactly one tap. Volume is
						// the per-unit dish volume times Amount, rounded to 3 places away from
						// zero, e.g. 0.5 × 3 gives 1.5 and 0.3335 × 1 gives 0.334. FirstVolume
						// keeps the per-unit volume.
						var beerKeg = new KegExternalDataObject
						{
							OrderItemId = beer.Id,
							Dish = kegsBeer.Dish,
							Taps = kegsBeer.Taps.Count == 1 ? kegsBeer.Taps[0] : null,
							Volume = kegsBeer.Dish.Volume > 0
								? Math.Round((decimal)(kegsBeer.Dish.Volume * beer.Amount)!, 3, MidpointRounding.AwayFromZero)
								: decimal.Zero,
							Count = beer.Amount,
							FirstVolume = (decimal)(kegsBeer.Dish.Volume > 0 ? kegsBeer.Dish.Volume : decimal.Zero)!,
							ProductName = productName
						};

						kegsList.Add(beerKeg);
					}

					order = operationService.GetOrderById(order.Id);
					// The whole list is serialized and written back, whether or not a record was
					// added.
					IikoService.TryAddOrderExternalData(ExtDataKeyForDraft, JsonConvert.SerializeObject(kegsList), false, order,
						operationService);
				}
			}
			finally
			{
				LanroVelHandler.IsChangedByPlugin = false;
			}
		}
	}
}
