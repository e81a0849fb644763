/*
 * Keeps the plugin's per-order records of draft (keg) beer and of marked bottled goods in step
 * with the order's non-deleted product items; the records are JSON lists in order external data
 * under "LanroVel_KegsBeer" and "LanroVel_BottleBeer". The button handlers and the pre-operation
 * checks first run a processing pass that drops records whose item is gone, adds or updates a
 * record per item, and renames or splits items. They then open a WPF window where the user
 * completes taps, volumes or marking codes. The checks throw OperationCanceledException when items
 * stay incomplete, which cancels the operation in progress. Writes are wrapped by setting the
 * shared LanroVelHandler.IsChangedByPlugin flag to true and back to false, and the order is
 * re-read by id before most writes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Get.Front.SoldaFen.Models.DTOs;
using Get.Front.SoldaFen.Models.WPF;
using Get.Front.SoldaFen.Models.WPF.Bottle;
using Newtonsoft.Json;
using PostSharp.Aspects;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.UI;
using Sentry.Protocol;

namespace Get.Front.SoldaFen.Models.Helpers
{
	/// <summary>
	/// Holds no state apart from the lock below. State shared across calls lives in LanroVelHandler
	/// statics (ProductData, IsChangedByPlugin, IsDeletingItem, Credentials) and in the order's
	/// external data.
	/// </summary>
	public static class BeerHelper
	{
		/// <summary>
		/// Serializes AddOrUpdateOrderMarkInfo's read-modify-write of the bottle list, so two
		/// concurrent calls in this process cannot both read the old list and each save a version
		/// that lacks the other's record.
		/// </summary>
		private static object _updateLock = new object();

		#region Обработка разливного пива KegsBeer

		/// <summary>
		/// Checks draft beer before an operation. After renaming and reconciling records, each
		/// non-deleted keg item must have a record with a matching Count, and every record needs
		/// Taps and a non-zero Volume. Otherwise the tap window opens, and if items still lack a
		/// record or a tap or volume afterwards, OperationCanceledException is thrown.
		/// </summary>
		[TryCatchWithSerilogWrapperHandler]
		public static void CheckKegsInOrder((IOrder Order, IOperationService OperationService, IViewManager ViewManager) obj)
		{
			try
			{
				using (var sentryHandler = new SentryHandler())
				{
					// With no keg products configured there is nothing to check; the return sits
					// inside the using, so the SentryHandler is still disposed.
					if (LanroVelHandler.ProductData.KegsBeer == null)
						return;

					// Rewrites each stored record's ProductName from the current order item.
					// ProcessingBeerProducts, called next, builds item custom names from that
					// ProductName, so the names it sets reflect this update.
					UpdateProductsNameIfNecessary(obj, PluginMode.Kegs);

					//Ещё раз проходим по всем позициям и исправляем названия
					ProcessingBeerProducts(obj);

					// Read after processing, which may already have dropped records whose item is
					// no longer a non-deleted keg item.
					var kegsList = LanroVelHelper.TryGetExternalData<List<KegExternalDataObject>>(obj.Order, "LanroVel_KegsBeer", obj.OperationService);
					// A missing list ends the check; unlike the other reads in this file, this one
					// has no fallback to an empty list.
					if (kegsList == null)
						return;
					if (kegsList.Any(x => x == null))
					{
						kegsList = kegsList.Where(x => x != null).ToList();
					}

					// Leaves when no non-deleted item's product is a configured keg dish and the
					// stored list is empty. For example, an order with only food and "[]" stored
					// returns here with no window and no exception.
					if (!LanroVelHandler.ProductData.KegsBeer.Where(x => obj.Order.Items.OfType<IOrderProductItem>().Where(i => !i.Deleted).Any(y => y.Product.Id == x.Dish.Id)).ToList().Any() && !kegsList.Any())
						return;

					// Earlier steps may have submitted edits and saved external data, so the order
					// is fetched again before its items are examined.
					obj.Order = obj.OperationService.GetOrderById(obj.Order.Id);

					// beerItems is the reference set for the rest of the check: non-deleted
					// product items whose product id matches a configured keg dish.
					var beerItems = obj.Order.Items.OfType<IOrderProductItem>().Where(x => !x.Deleted && LanroVelHandler.ProductData.KegsBeer.Any(y => y.Dish.Id.Equals(x.Product.Id))).ToList();

					// Attaches the order, its keg items and a copy of the record list to the
					// diagnostics handler used by the breadcrumbs and captures below.
					sentryHandler.SetOrderTags(obj.Order);
					sentryHandler.AddOrderBeerItemsToScope(beerItems);
					sentryHandler.AddKegListToScope(new List<KegExternalDataObject>(kegsList));

					var orderInfoBreadcrumb = new Dictionary<string, string>()
					{
						{"Number", obj.Order.Number.ToString()},
						{"Id", obj.Order.Id.ToString()},
						{"Items Count", obj.Order.Items.Count.ToString()},
						{"Order sum", obj.Order.ResultSum.ToString(CultureInfo.CurrentCulture)},
						{"ExtData", obj.OperationService.TryGetOrderExternalDataByKey(obj.Order, "LanroVel_KegsBeer") }
					};
					sentryHandler.AddBreadcrumb(orderInfoBreadcrumb, "Start CheckKegsInOrder", SentryHandler.BreadcrumbType.@default, "Start", BreadcrumbLevel.Info);
					PluginContext.Log.Info("Старт метода для проверки выбраных кранов и введеных объемов");
					//проверка на удаленные позиции
					if (kegsList.Any(x => !beerItems.Select(s => s.Id).Contains(x.OrderItemId)))
					{
						// The outer test compares record ids with keg items only, but this loop
						// removes only records whose OrderItemId is absent from all non-deleted
						// order items. A record that points at a live non-keg item passes the
						// outer test and is kept. ToArray takes a snapshot, so Remove inside the
						// loop does not disturb the enumeration.
						foreach (var keg in kegsList.ToArray().Where(x => !obj.Order.Items.Where(y => !y.Deleted).Select(s => s.Id).Contains(x.OrderItemId)))
						{
							PluginContext.Log.Info($"Для удаления найден объект {keg.ProductName} - {keg.OrderItemId}");
							var infoBreadcrumb = new Dictionary<string, string>()
							{
								{"KegItem", JsonConvert.SerializeObject(keg)}
							};
							sentryHandler.AddBreadcrumb(infoBreadcrumb, $"Для удаления найден объект {keg.ProductName} - {keg.OrderItemId}", SentryHandler.BreadcrumbType.debug, "Delete keg.", BreadcrumbLevel.Warning);
							if (kegsList.Contains(keg))
							{
								kegsList.Remove(keg);
							}
						}

						// The trimmed list replaces the stored JSON through a freshly fetched
						// order, and a message is captured for diagnostics.
						obj.Order = obj.OperationService.GetOrderById(obj.Order.Id);

						var newKegsList = JsonConvert.SerializeObject(kegsList);
						LanroVelHelper.TryAddOrderExternalData("LanroVel_KegsBeer", newKegsList, false, obj.Order, obj.OperationService);

						sentryHandler.CaptureMessage("В заказе были найдены неудаленные кеги!");
					}

					// Opens the window when any keg item has no record, when the first record for
					// an item has a Count different from the item's Amount, or when any record
					// lacks Taps or has zero Volume. For example, an item of Amount 2 with a
					// record of Count 1 and Volume 0.5 triggers the window even though tap and
					// volume are set.
					if (beerItems.Any(x => !kegsList.Select(s => s.OrderItemId).Contains(x.Id) || !kegsList.First(y => y.OrderItemId.Equals(x.Id)).Count.Equals(x.Amount)) || kegsList.Any(y => y.Taps == null || y.Volume.Equals(decimal.Zero)))
					{
						obj.Order = obj.OperationService.GetOrderById(obj.Order.Id);

						PluginContext.Log.Info($"Не для всех позиций пива выбран кран!");
						// Without a ViewManager no popup or window is shown, and the second check
						// below runs on the stored list as it stands.
						obj.ViewManager?.ShowOkPopup("Внимание!", "Не для всех позиций пива выбран кран!");
						// Re-read so that the window starts from the list as just saved rather
						// than from kegsList.
						var lanroVelItems = LanroVelHelper.TryGetExternalData<List<KegExternalDataObject>>(obj.Order, "LanroVel_KegsBeer", obj.OperationService) ?? new List<KegExternalDataObject>();
						if (lanroVelItems.Any(x => x == null))
						{
							lanroVelItems = lanroVelItems.Where(x => x != null).ToList();
						}
						if (obj.ViewManager != null)
						{
							Ui.ShowLanroVelItemsWPF(lanroVelItems, obj.ViewManager, obj.OperationService, obj.Order);
						}

						//повторная проверка
						lanroVelItems = LanroVelHelper.TryGetExternalData<List<KegExternalDataObject>>(obj.Order, "LanroVel_KegsBeer", obj.OperationService) ?? new List<KegExternalDataObject>();
						if (lanroVelItems.Any(x => x == null))
						{
							lanroVelItems = lanroVelItems.Where(x => x != null).ToList();
						}
						// The second check after the window looks at beer items still without a
						// record, and at tap and volume. A count mismatch that remains after the
						// window does not cancel the operation.
						if (beerItems.Any(x => !lanroVelItems.Select(s => s.OrderItemId).Contains(x.Id)) || lanroVelItems.Any(x => x.Taps == null || x.Volume == decimal.Zero))
						{
							sentryHandler.AddBreadcrumb(null, "Не для всех позиций пива выбран кран!", SentryHandler.BreadcrumbType.error, "Not all items are processed!", BreadcrumbLevel.Warning);
							sentryHandler.CaptureException(new OperationCanceledException($"Не для всех позиций пива выбран кран!"));
							// The exception passes through the catch below, which logs it and
							// rethrows it, so the caller's operation is cancelled.
							throw new OperationCanceledException($"Не для всех позиций пива выбран кран!");
						}
					}
				}
			}
			catch (Exception ex)
			{
				// Only the message is logged; throw; keeps the original stack trace.
				PluginContext.Log.Error($"{ex.Message}");
				throw;
			}
		}

		#endregion

		#region UpdateProductsName

		/// <summary>
		/// Sets the ProductName of each non-null stored record for the given mode to the name of
		/// the matching order item. The list is then saved back whatever happened, so an absent
		/// list is written as an empty JSON array. Items come from the order passed in, deleted
		/// ones included.
		/// </summary>
		private static void UpdateProductsNameIfNecessary((IOrder Order, IOperationService OperationService, IViewManager ViewManager) obj, PluginMode pluginMode)
		{
			//проверка что главный продукт сохранился верно
			var items = obj.Order.Items.OfType<IOrderProductItem>().ToList();
			switch (pluginMode)
			{
				case PluginMode.Marking:
				{
					var markingProductList = LanroVelHelper.TryGetExternalData<List<MarkingProductExternalDataObject>>(obj.Order, "LanroVel_BottleBeer", obj.OperationService) ?? new List<MarkingProductExternalDataObject>();
					if (markingProductList.Any(x => x == null))
					{
						markingProductList = markingProductList.Where(x => x != null).ToList();
					}

					foreach (var product in markingProductList)
					{
						// A marking record keeps its old name when no item has its product id. For
						// example, a record named "X" with no matching item stays "X".
						var newName = items.Any(x => x.Product.Id.Equals(product.ProductId)) ? items.FirstOrDefault(x => x.Product.Id == product.ProductId)?.Product.Name : product.ProductName;

						PluginContext.Log.Info($"Изменение имени с {product.ProductName} на {newName}");
						product.ProductName = newName;
					}

					obj.Order = obj.OperationService.GetOrderById(obj.Order.Id);
					LanroVelHelper.TryAddOrderExternalData("LanroVel_BottleBeer", JsonConvert.SerializeObject(markingProductList), false, obj.Order, obj.OperationService);
					break;
				}
				case PluginMode.Kegs:
				{
					var kegList = LanroVelHelper.TryGetExternalData<List<KegExternalDataObject>>(obj.Order, "LanroVel_KegsBeer", obj.OperationService) ?? new List<KegExternalDataObject>();

					// Null records are skipped but not removed, so they are serialized back as
					// null entries.
					foreach (var product in kegList.Where(x => x != null))
					{
						// A keg record is matched by Dish.Id, and its name becomes null when no
						// item has that dish.
						var newName = items.FirstOrDefault(x => x.Product.Id == product.Dish.Id)?.Product.Name;

						PluginContext.Log.Info($"Изменение имени с {product.ProductName} на {newName}");
						product.ProductName = newName;
					}

					// Fetched again before saving, so the write targets the order's current state.
					obj.Order = obj.OperationService.GetOrderById(obj.Order.Id);
					LanroVelHelper.TryAddOrderExternalData("LanroVel_KegsBeer", JsonConvert.SerializeObject(kegList), false, obj.Order, obj.OperationService);
					break;
				}
			}
		}

		#endregion

		#region Обработки открытия окна выбора кранов

		/// <summary>
		/// Reconciles keg records with the order, then opens the tap window on the stored list.
		/// IsChangedByPlugin stays true while the window is open and is reset when the window
		/// returns.
		/// </summary>
		public static void BeerOrderButtonPressed((IOrder Order, IOperationService OperationService, IViewManager ViewManager) tuple)
		{
			PluginContext.Log.Info("Нажата кнопка \"LanroVel: Разливное пиво\"");
			ProcessingBeerProducts(tuple);
			LanroVelHandler.IsChangedByPlugin = true;
			var operationService = tuple.OperationService;
			// The order is re-read for the window, while the list is read through tuple.Order;
			// both carry the same order id.
			var order = operationService.TryGetOrderById(tuple.Order.Id);
			var viewManager = tuple.ViewManager;
			var lanroVelItems = LanroVelHelper.TryGetExternalData<List<KegExternalDataObject>>(tuple.Order, "LanroVel_KegsBeer", tuple.OperationService) ?? new List<KegExternalDataObject>();
			if (lanroVelItems.Any(x => x == null))
			{
				lanroVelItems = lanroVelItems.Where(x => x != null).ToList();
			}

			PluginContext.Log.Info($"Пивные позиции в заказе для отображения в окне {JsonConvert.SerializeObject(lanroVelItems)}");

			Ui.ShowLanroVelItemsWPF(lanroVelItems, viewManager, operationService, order);
			LanroVelHandler.IsChangedByPlugin = false;
		}

		/// <summary>
		/// Sets each keg item's custom name to its record's ProductName, then its Volume, then
		/// "л.". All changes go into one edit session, which is submitted with
		/// LanroVelHandler.Credentials only when it holds changes. For example, ProductName "Lager"
		/// with Volume 0.5 gives "Lager 0.5л."; the decimal uses current-culture formatting, so a
		/// comma culture gives "0,5". Any exception is logged and swallowed, so the caller carries
		/// on.
		/// </summary>
		public static void ChangeNameOfOrderItems(IOrder order, IOperationService os)
		{
			try
			{
				PluginContext.Log.Info($"Изменение названий позиций в заказе {order.Number}");
				// Items come from the order as passed in; keg items are those whose product id
				// matches a configured keg dish.
				var items = order.Items.OfType<IOrderProductItem>().Where(i => !i.Deleted).Where(y => LanroVelHandler.ProductData.KegsBeer.Any(x => y.Product.Id == x.Dish.Id)).ToList();

				var edit = os.CreateEditSession();
				var lanroVelItems = LanroVelHelper.TryGetExternalData<List<KegExternalDataObject>>(order, "LanroVel_KegsBeer", os) ?? new List<KegExternalDataObject>();
				if (lanroVelItems.Any(x => x == null))
				{
					lanroVelItems = lanroVelItems.Where(x => x != null).ToList();
				}

				foreach (var keg in items)
				{
					// The order is fetched again for each item and passed to the edit calls, while
					// keg still comes from the item list built above.
					order = os.GetOrderById(order.Id);
					var itemFromLanroVel = lanroVelItems.FirstOrDefault(x => x.OrderItemId == keg.Id);
					// Items without a record keep their current name.
					if (itemFromLanroVel == null) continue;
					edit.SetProductItemCustomName($"{itemFromLanroVel.ProductName} {itemFromLanroVel.Volume}л.", order, keg);
					// Sets the item's waiter to the waiter it already has, within the same
					// session.
					edit.ChangeOrderItemWaiter(order, keg, keg.Waiter);
				}

				order = os.GetOrderById(order.Id);

				// With no records or no keg items the session holds nothing, and nothing is
				// submitted.
				if (edit.HasChanges)
				{
					os.SubmitChanges(LanroVelHandler.Credentials, edit);
				}
			}
			catch (Exception e)
			{
				PluginContext.Log.Error($"Не удалось изменить имя продукта. Причина: {e.Message}");
			}
		}

		/// <summary>
		/// Проверяем заказ на новые/удаленные пивные позиции
		/// </summary>
		/// <param name="tuple"></param>
		private static void ProcessingBeerProducts((IOrder Order, IOperationService OperationService, IViewManager ViewManager) tuple)
		{
			// Reconciles the keg record list with the order's current keg items. It drops records
			// whose item is gone, passes each keg item with its configured product to
			// LanroVelHandler.AddOrUpdateOrderStampInfo, then rewrites item names through
			// ChangeNameOfOrderItems. The order is looked up through PluginContext.Operations. A
			// missing order, or one with neither keg items nor records, ends the call before
			// IsChangedByPlugin is set.
			var order = PluginContext.Operations.TryGetOrderById(tuple.Order.Id);
			if (order == null)
				return;

			// Also true when the order has no keg items but the stored list has records; beerItems
			// is then empty and every record is removed below.
			if (!TryFindBeerInOrder(order, out var kegsBeer))
				return;

			PluginContext.Log.Info($"Старт обработки разливных пивных позиций в заказе - {order.Number}({order.Id})");
			LanroVelHandler.IsChangedByPlugin = true;

			var beerItems = kegsBeer.OfType<IOrderProductItem>().ToList();
			if (!TryFindBeerInOrder(order, out kegsBeer))
			{
				PluginContext.Log.Info($"Пивных позиций не найдено");
				LanroVelHandler.IsChangedByPlugin = false;
				return;
			}

			beerItems = kegsBeer.OfType<IOrderProductItem>().ToList();

			// Read through tuple.Order, with null entries filtered out before the comparison.
			var kegs = LanroVelHelper.TryGetExternalData<List<KegExternalDataObject>>(tuple.Order, "LanroVel_KegsBeer", tuple.OperationService) ?? new List<KegExternalDataObject>();
			if (kegs.Any(x => x == null))
			{
				kegs = kegs.Where(x => x != null).ToList();
			}

			PluginContext.Log.Info($"Пивные позиции в заказе {JsonConvert.SerializeObject(kegs)}");

			order = tuple.OperationService.GetOrderById(order.Id);

			//проверка на случай если был удален продукт даже с УД позиции
			if (kegs.Any(x => !beerItems.Select(y => y.Id).Contains(x.OrderItemId)))
			{
				// ToArray takes a snapshot, so the Remove calls do not change the collection being
				// enumerated. The trimmed or emptied list then replaces the stored JSON.
				foreach (var keg in kegs.ToArray().Where(x => !beerItems.Select(y => y.Id).Contains(x.OrderItemId)))
				{
					PluginContext.Log.Info($"Найдена лишняя позиция для удаления: {keg.ProductName} - {keg.OrderItemId}");
					if (kegs.Contains(keg))
					{
						kegs.Remove(keg);
					}
				}

				var newKegsList = JsonConvert.SerializeObject(kegs);
				LanroVelHelper.TryAddOrderExternalData("LanroVel_KegsBeer", newKegsList, false, order, tuple.OperationService);

				order = tuple.OperationService.GetOrderById(order.Id);
			}

			foreach (var beer in beerItems)
			{
				try
				{
					// The configured entry is looked up by dish id. Failures are caught per item,
					// so one bad item does not stop the rest.
					var product = LanroVelHandler.ProductData.KegsBeer.FirstOrDefault(x => x.Dish.Id == beer.Product.Id);


					PluginContext.Log.Info($"Старт обработки позиции {product?.Dish}");

					order = tuple.OperationService.GetOrderById(order.Id);
					LanroVelHandler.AddOrUpdateOrderStampInfo(order, beer, tuple.OperationService, product);
				}
				catch (Exception ex)
				{
					// A failure is logged at Info level and sets LanroVelHandler.IsDeletingItem to
					// true.
					PluginContext.Log.Info($"{ex}");
					LanroVelHandler.IsDeletingItem = true;
				}
			}

			// Uses tuple.Order as passed in, not the order re-fetched above.
			ChangeNameOfOrderItems(tuple.Order, tuple.OperationService);

			LanroVelHandler.IsChangedByPlugin = false;
		}

		/// <summary>
		/// Returns true when the re-read order has non-deleted keg items, or when it has none but
		/// the stored keg list holds a non-null record. kegsBeer receives the keg items, so it is
		/// empty in the record-only case. Any exception, including one raised when the lookup
		/// yields null, gives false and a null list.
		/// </summary>
		private static bool TryFindBeerInOrder(IOrder order, out List<object> kegsBeer)
		{
			try
			{
				order = PluginContext.Operations.TryGetOrderById(order.Id);
				var products = order.Items
					.OfType<IOrderProductItem>().Where(i => !i.Deleted).Where(y => LanroVelHandler.ProductData.KegsBeer.Any(x => y.Product.Id == x.Dish.Id)).ToList();

				kegsBeer = products.Cast<object>().ToList();
				if (!products.Any())
				{
					var kegs = LanroVelHelper.TryGetExternalData<List<KegExternalDataObject>>(order, "LanroVel_KegsBeer")
								  ?? new List<KegExternalDataObject>();
					if (kegs.Any(x => x == null))
					{
						kegs = kegs.Where(x => x != null).ToList();
					}

					if (kegs.Any())
						return true;
				}

				return products.Any();
			}
			catch
			{
				kegsBeer = null;
				return false;
			}
		}

		/// <summary>
		/// Follows the same rules as TryFindBeerInOrder and writes a log line first.
		/// </summary>
		[TryCatchWithSerilogWrapperHandler]
		public static bool TryFindKegsBeerInOrder(IOrder order, out List<object> kegsBeer)
		{
			PluginContext.Log.Info($"Попытка найти позции разливного пива в заказе {order.Number}");
			try
			{
				order = PluginContext.Operations.TryGetOrderById(order.Id);
				var products = order.Items
					.OfType<IOrderProductItem>().Where(i => !i.Deleted).Where(y => LanroVelHandler.ProductData.KegsBeer.Any(x => y.Product.Id == x.Dish.Id)).ToList();

				kegsBeer = products.Cast<object>().ToList();
				if (!products.Any())
				{
					var kegs = LanroVelHelper.TryGetExternalData<List<KegExternalDataObject>>(order, "LanroVel_KegsBeer")
					           ?? new List<KegExternalDataObject>();
					if (kegs.Any(x => x == null))
					{
						kegs = kegs.Where(x => x != null).ToList();
					}

					if (kegs.Any())
						return true;
				}

				return products.Any();
			}
			catch
			{
				kegsBeer = null;
				return false;
			}
		}

		/// <summary>
		/// Finds non-deleted items whose product id is a configured marking product or whose
		/// category is in SoldaFenPlugin.BeerCategory. When none are found, a non-null record under
		/// the bottle key still yields true, with an empty list. Exceptions are logged and give
		/// false with a null list.
		/// </summary>
		[TryCatchWithSerilogWrapperHandler]
		public static bool TryFindMarkingProductInOrder(IOrder order, out List<object> beerBottle)
		{
			PluginContext.Log.Info($"Попытка найти маркированный товар в заказе {order.Number}");
			try
			{
				order = PluginContext.Operations.TryGetOrderById(order.Id);
				// The HashSets make each membership test a hash lookup instead of a scan of the
				// configuration lists.
				var markingProductIds = new HashSet<Guid>(LanroVelHandler.ProductData.MarkingProducts.Select(x => x.Id));
				var beerCategoryIds = new HashSet<Guid>(SoldaFenPlugin.BeerCategory);

				var products = order.Items
					.OfType<IOrderProductItem>()
					.Where(i => !i.Deleted && (markingProductIds.Contains(i.Product.Id) || (i.Product.Category != null && beerCategoryIds.Contains(i.Product.Category.Id)))).ToList();

				beerBottle = products.Cast<object>().ToList();
				if (!beerBottle.Any())
				{
					var markingProductList = LanroVelHelper.TryGetExternalData<List<MarkingProductExternalDataObject>>(order, "LanroVel_BottleBeer")
					                         ?? new List<MarkingProductExternalDataObject>();
					if (markingProductList.Any(x => x == null))
					{
						markingProductList = markingProductList.Where(x => x != null).ToList();
					}

					if (markingProductList.Any())
						return true;
				}

				return beerBottle.Any();
			}
			catch (Exception ex)
			{
				PluginContext.Log.Info($"{ex.Message}");
				beerBottle = null;
				return false;
			}
		}

		/// <summary>
		/// Reports a change when any keg item has no record with its id; otherwise it compares the
		/// sum of item Amount with the sum of record Count. For example, amounts 1 and 2 (sum 3)
		/// against counts 1 and 1 (sum 2) return true. A null list returns false.
		/// </summary>
		public static bool AreThereAnyChangesOfBeerOld(IOrder order, List<object> orderItems, string extDataType)
		{
			PluginContext.Log.Info("Проверка на наличие изменений в заказе по позициям разливного пива");
			if (orderItems == null)
				return false;

			var kegItems = orderItems.OfType<IOrderProductItem>().ToList();

			var externalData = LanroVelHelper.TryGetExternalData<List<ExternalProductData>>(order, extDataType) ?? new List<ExternalProductData>();
			if (externalData.Any(x => x == null))
			{
				externalData = externalData.Where(x => x != null).ToList();
			}

			var orderItemsSum = kegItems?.Sum(orderItem => orderItem.Amount);
			var externalDataSum = externalData?.Sum(externalItem => externalItem.Count);
			if (kegItems.Where(x => externalData.All(y => y.OrderItemId != x.Id)).ToList().Any())
				return true;

			return orderItemsSum != externalDataSum;
		}

		/// <summary>
		/// Holds record ids in a HashSet and stops at the first item without a record, since the
		/// answer is then true. Otherwise it compares the Amount total with the Count total. An
		/// empty or null list returns false. For example, amounts 1 and 1 against counts 1 and 1
		/// give 2 == 2, so the result is false.
		/// </summary>
		public static bool AreThereAnyChangesOfBeer(IOrder order, List<object> orderItems, string extDataType)
		{
			PluginContext.Log.Info("Проверка на наличие изменений в заказе по позициям разливного пива");
			if (orderItems == null || orderItems.Count == 0)
				return false;

			var kegItems = orderItems.OfType<IOrderProductItem>();
			var externalData = LanroVelHelper.TryGetExternalData<List<ExternalProductData>>(order, extDataType) ?? new List<ExternalProductData>();

			var externalOrderItemIds = new HashSet<Guid>(externalData.Select(y => y.OrderItemId));
			var orderItemsSum = 0M;
			var externalDataSum = externalData.Sum(externalItem => externalItem.Count);

			var anyItemWithoutRecord = false;
			foreach (var kegItem in kegItems)
			{
				orderItemsSum += kegItem.Amount;
				if (!externalOrderItemIds.Contains(kegItem.Id))
				{
					anyItemWithoutRecord = true;
					break;
				}
			}

			if (!anyItemWithoutRecord)
				return orderItemsSum != externalDataSum;
			
			return true;
		}

		/// <summary>
		/// Returns the order's beer-category or marking items that still need marking work: those
		/// with no entry in itemMarksDict, or whose Amount differs from the entry's Count. When
		/// needSplit is set and the order is New, items with Amount above 1 are first split through
		/// LanroVelHelper.SplitOrderItems, and the split result, filtered the same way, replaces
		/// the list. For example, Amount 1 with an entry of Count 1 is left out, while Amount 2
		/// with Count 1 is returned.
		/// </summary>
		public static List<IOrderProductItem> GetLanroVelProductsInfo(IOrder order, Dictionary<Guid, MarkingProductExternalDataObject> itemMarksDict, bool needSplit, IOperationService os)
		{
			if (order == null || order.Items == null)
				return new List<IOrderProductItem>();

			var beerCategoryIds = SoldaFenPlugin.BeerCategory.ToHashSet();
			var markingProductIds = LanroVelHandler.ProductData.MarkingProducts.Select(y => y.Id).ToHashSet();

			var products = new List<IOrderProductItem>();
			foreach (var rootItem in order.Items)
			{
				if (rootItem.Deleted)
					continue;

				// && binds tighter than ||, so the test reads: (category present and in
				// BeerCategory) or product id in the marking set. A marking product without a
				// category still qualifies. The lambda in the split branch relies on the same
				// precedence without parentheses.
				if (rootItem is IOrderProductItem productItem
				    && (productItem.Product.Category != null && beerCategoryIds.Contains(productItem.Product.Category.Id) || markingProductIds.Contains(productItem.Product.Id)))
				{
					products.Add(productItem);
				}
			}

			if (products.Count == 0)
				return new List<IOrderProductItem>();

			if (needSplit && order.Status == OrderStatus.New)
			{
				var orderAmountMoreThenOne = products.Where(x => x.Amount > 1).ToList();

				if (orderAmountMoreThenOne.Any())
				{
					//обрабатываем только имеющиеся позиции
					var splitItems = LanroVelHelper.SplitOrderItems(orderAmountMoreThenOne, true, os, order);
					// A null result keeps the unsplit list.
					if (splitItems != null)
					{
						products = splitItems.OfType<IOrderProductItem>().Where(x => x.Product.Category != null && beerCategoryIds.Contains(x.Product.Category.Id) || markingProductIds.Contains(x.Product.Id)).ToList();
					}
				}
			}

			var result = new List<IOrderProductItem>();

			foreach (var product in products)
			{
				if (!itemMarksDict.TryGetValue(product.Id, out var markingProduct) || product.Amount != markingProduct.Count)
				{
					result.Add(product);
				}
			}

			return result;
		}

		#endregion

		#region Работа с маркированными товарами

		/// <summary>
		/// Returns the stored bottle records with null entries removed, or an empty list when none
		/// are stored.
		/// </summary>
		public static List<MarkingProductExternalDataObject> GetActualBottleMarkInfo(IOrder order, IOperationService operationService = null)
		{
			var result = LanroVelHelper.TryGetExternalData<List<MarkingProductExternalDataObject>>(order, "LanroVel_BottleBeer") ?? new List<MarkingProductExternalDataObject>();
			if (result.Any(x => x == null))
			{
				result = result.Where(x => x != null).ToList();
			}

			return result;
		}

		/// <summary>
		/// Обновить или добавить информацию о маркировке позиций заказа
		/// </summary>
		public static void AddOrUpdateOrderMarkInfos(IOrder order, List<MarkingProductExternalDataObject> itemMarks, IOperationService operationService)
		{
			// The finally block resets IsChangedByPlugin even when saving throws; itemMarks
			// replaces the stored bottle list as a whole.
			try
			{
				LanroVelHandler.IsChangedByPlugin = true;
				LanroVelHelper.TryAddOrderExternalData("LanroVel_BottleBeer",
					JsonConvert.SerializeObject(itemMarks), false,
					order, operationService);
			}
			finally
			{
				LanroVelHandler.IsChangedByPlugin = false;
			}
		}

		/// <summary>
		/// Replaces or adds the record for one order item. Nulls and any record with the same
		/// OrderItemId are dropped, the new record is appended, and the whole list is saved. For
		/// example, records for items A and B plus a new record for B leave A and the new B, with B
		/// last.
		/// </summary>
		public static void AddOrUpdateOrderMarkInfo(IOrder order, MarkingProductExternalDataObject itemMarkInfo, IOperationService os)
		{
			lock (_updateLock)
			{
				try
				{
					LanroVelHandler.IsChangedByPlugin = true;

					var itemMarks = LanroVelHelper.TryGetExternalData<List<MarkingProductExternalDataObject>>(order, "LanroVel_BottleBeer") ?? new List<MarkingProductExternalDataObject>();
					if (itemMarks.Any(x => x == null || x.OrderItemId.Equals(itemMarkInfo.OrderItemId)))
					{
						itemMarks = itemMarks.Where(x => x != null && !x.OrderItemId.Equals(itemMarkInfo.OrderItemId)).ToList();
					}

					itemMarks.Add(itemMarkInfo);

					// The list is read through the order passed in, while the save goes through a
					// freshly fetched order.
					order = os.GetOrderById(order.Id);
					LanroVelHelper.TryAddOrderExternalData("LanroVel_BottleBeer",
						JsonConvert.SerializeObject(itemMarks), false,
						order, os);
				}
				finally
				{
					LanroVelHandler.IsChangedByPlugin = false;
				}
			}
		}

		/// <summary>
		/// Reconciles bottle records, then opens the marking window on the list read through the
		/// re-read order.
		/// </summary>
		public static void MarkingProductOrderButtonPressed((IOrder Order, IOperationService OperationService, IViewManager ViewManager) tuple)
		{
			PluginContext.Log.Info("Нажата кнопка \"LanroVel: Маркированный товар\"");
			ProcessingMarkingProducts(tuple);
			LanroVelHandler.IsChangedByPlugin = true;
			var operationService = tuple.OperationService;
			var order = operationService.TryGetOrderById(tuple.Order.Id);

			var viewManager = tuple.ViewManager;
			var lanroVelItems = LanroVelHelper.TryGetExternalData<List<MarkingProductExternalDataObject>>(order, "LanroVel_BottleBeer") ?? new List<MarkingProductExternalDataObject>();
			if (lanroVelItems.Any(x => x == null))
			{
				lanroVelItems = lanroVelItems.Where(x => x != null).ToList();
			}

			PluginContext.Log.Info($"Для отображения маркированного товара в окне найдены позиции {JsonConvert.SerializeObject(lanroVelItems)}");

			UiMark.ShowLanroVelItemsWpf(lanroVelItems, viewManager, operationService, order);
			LanroVelHandler.IsChangedByPlugin = false;
		}

		/// <summary>
		/// Brings the bottle records in line with the order. In a New order each marking item with
		/// Amount above 1 is split into single units. Records whose item is gone are dropped. Each
		/// remaining item gets a record whose Count equals its Amount, built from the catalogue
		/// when missing. The whole list is saved once at the end through AddOrUpdateOrderMarkInfos.
		/// </summary>
		[TryCatchWithSerilogWrapperHandler]
		private static void ProcessingMarkingProducts((IOrder Order, IOperationService OperationService, IViewManager ViewManager) tuple)
		{
			var order = PluginContext.Operations.TryGetOrderById(tuple.Order.Id);
			if (order == null)
				return;

			PluginContext.Log.Info(string.Format("Старт обработки маркированного товара в заказе {0}", tuple.Order.Number));

			if (!TryFindMarkingProductInOrder(order, out var beerBottle))
				return;

			LanroVelHandler.IsChangedByPlugin = true;

			var beerItems = beerBottle?.OfType<IOrderProductItem>().ToList() ?? new List<IOrderProductItem>();
			// Null elements are removed before the Amount checks below.
			if (beerItems.Contains(null))
			{
				beerItems.RemoveAll(x => x == null);
			}

			PluginContext.Log.Info(string.Format("Разделение позиций в заказе"));
			// Splitting runs only while the order is New; in other statuses items keep their
			// amounts, and the records take those amounts as Count.
			if (order.Status == OrderStatus.New && beerItems.Any(x => x.Amount > 1))
			{
				foreach (var beer in beerItems.Where(x => x.Amount > 1))
				{
					try
					{
						tuple.Order = tuple.OperationService.GetOrderById(tuple.Order.Id);
						var editSession = tuple.OperationService.CreateEditSession();

						// Makes one SplitOrderCookingItem(1, ...) call per unit beyond the first,
						// counting down from Amount. Amount 3 gives calls at 3 and 2; Amount 2.5
						// gives calls at 2.5 and 1.5. Each item gets its own session and submit,
						// and a failure is logged before the next item is tried.
						for (var amount = beer.Amount; amount > 1; amount--)
						{
							editSession.SplitOrderCookingItem(1, tuple.Order, beer);
						}

						if (editSession.HasChanges)
						{
							tuple.OperationService.SubmitChanges(LanroVelHandler.Credentials, editSession);
						}
					}
					catch (Exception ex)
					{
						PluginContext.Log.Info(string.Format("{0}", ex));
					}
				}

				// The search re-reads the order by id, so it sees the items produced by the
				// splits. When nothing is found, the flag is reset and the call ends.
				if (!TryFindMarkingProductInOrder(order, out beerBottle))
				{
					LanroVelHandler.IsChangedByPlugin = false;
					return;
				}
			}
			// When no split ran, beerBottle still holds the result of the first search.
			beerItems = beerBottle.OfType<IOrderProductItem>().ToList();

			var markingProductList = new List<MarkingProductExternalDataObject>();
			markingProductList = LanroVelHelper.TryGetExternalData<List<MarkingProductExternalDataObject>>(tuple.Order, "LanroVel_BottleBeer", tuple.OperationService) ?? new List<MarkingProductExternalDataObject>();
			if (markingProductList.Any(x => x == null))
			{
				markingProductList = markingProductList.Where(x => x != null).ToList();
			}

			order = tuple.OperationService.GetOrderById(order.Id);

			//проверка на случай если был удален продукт даже с УД позиции
			if (markingProductList.Any(x => !beerItems.Select(y => y.Id).Contains(x.OrderItemId)))
			{
				order = tuple.OperationService.GetOrderById(order.Id);
				if (markingProductList.Any(x => !beerItems.Select(y => y.Id).Contains(x.OrderItemId)))
				{
					// ToArray lets Remove run while the snapshot is enumerated. The trimmed list
					// is saved at once and saved again at the end of this method.
					foreach (var product in markingProductList.ToArray().Where(x => !beerItems.Select(y => y.Id).Contains(x.OrderItemId)))
					{
						PluginContext.Log.Info($"Удаление лишней позиции из заказа {product.ProductName} - {product.OrderItemId}");
						if (markingProductList.Contains(product))
						{
							markingProductList.Remove(product);
						}
					}

					order = tuple.OperationService.GetOrderById(order.Id);
					AddOrUpdateOrderMarkInfos(order, markingProductList, tuple.OperationService);

					order = tuple.OperationService.GetOrderById(order.Id);
				}
			}

			// GroupBy keeps the first record per OrderItemId, so duplicate ids in the stored list
			// cannot make ToDictionary throw.
			var productsDict = markingProductList
				.Where(x => x != null)
				.GroupBy(x => x.OrderItemId)
				.Select(x => x.FirstOrDefault())
				.Where(x => x != null)
				.ToDictionary(x => x.OrderItemId);

			foreach (var productFromOrder in beerItems)
			{
				try
				{
					order = tuple.OperationService.GetOrderById(order.Id);

					// A missing record is built from the order item and the catalogue marking
					// product with the same product id. It also takes that product's Token, or
					// Guid.Empty when the catalogue has no match, and the legal person with that
					// token.
					if (!productsDict.TryGetValue(productFromOrder.Id, out var product))
					{
						var itemFromLanroVel = LanroVelHandler.ProductData.MarkingProducts?.FirstOrDefault(x => x.Id == productFromOrder.Product.Id);

						var legalPerson = LanroVelHandler.LegalPersonsList.FirstOrDefault(x => x.LanroVelToken == itemFromLanroVel?.Token);

						product = new MarkingProductExternalDataObject(productFromOrder, itemFromLanroVel, itemFromLanroVel?.Token ?? Guid.Empty, legalPerson);
					}
					else if (markingProductList.Contains(product))
					{
						markingProductList.Remove(product);
					}

					// Count follows the item's Amount; after a split this is 1.
					product.Count = productFromOrder.Amount;
					markingProductList.Add(product);
				}
				catch (Exception ex)
				{
					PluginContext.Log.Info(string.Format("{0}", ex));
					// A failure for one item is logged, sets IsDeletingItem, and the loop moves on
					// to the next item.
					LanroVelHandler.IsDeletingItem = true;
				}
			}

			order = tuple.OperationService.GetOrderById(order.Id);
			AddOrUpdateOrderMarkInfos(order, markingProductList, tuple.OperationService);

			LanroVelHandler.IsChangedByPlugin = false;
		}

		/// <summary>
		/// When any beer-category item has Amount above 1, it runs ProcessingMarkingProducts, which
		/// splits such items in New orders, and then always cancels the operation so it can be
		/// repeated. It returns without checking when either no beer categories or no marking
		/// products are configured. Only category membership selects items here, so marking
		/// products outside the beer categories are not checked.
		/// </summary>
		[TryCatchWithSerilogWrapperHandler]
		public static void CheckBottlesForBill((IOrder Order, IOperationService OperationService, IViewManager ViewManager) obj)
		{
			if (!SoldaFenPlugin.BeerCategory.Any() || !LanroVelHandler.ProductData.MarkingProducts.Any())
				return;

			PluginContext.Log.Info($"Проверка позиций маркированного товара на разделение в заказе");

			obj.Order = obj.OperationService.GetOrderById(obj.Order.Id);
			// Renames the stored bottle records from the order just fetched.
			UpdateProductsNameIfNecessary(obj, PluginMode.Marking);

			var beerItems = obj.Order.Items.OfType<IOrderProductItem>()
				.Where(x => !x.Deleted && (x.Product.Category != null && SoldaFenPlugin.BeerCategory.Contains(x.Product.Category.Id))).ToList();

			if (!beerItems.Any())
				return;

			if (beerItems.Any(x => x.Amount > 1))
			{
				PluginContext.Log.Info($"Найдена не разделенная позиция маркированного товара. Будет запущена полная обработка пивных позиций");
				ProcessingMarkingProducts(obj);

				throw new OperationCanceledException($"В заказе имеются не разделенные позиции маркированного товара, они будут разделены автоматически.\nПопробуйте выполнить операцию повторно!");
			}
		}

		/// <summary>
		/// Checks marked goods before an operation. After renaming and reconciling records, each
		/// marking item must be a single unit with a record whose Count matches, every record must
		/// have a Cis, and no record may be forbidden or unvalidated. Otherwise the marking window
		/// opens, and the steps below decide whether to return, to throw
		/// OperationCanceledException, or to split and cancel.
		/// </summary>
		[TryCatchWithSerilogWrapperHandler]
		public static void CheckBottlesInOrder((IOrder Order, IOperationService OperationService, IViewManager ViewManager) obj)
		{
			try
			{
				using (var sentryHandler = new SentryHandler())
				{
					// Returns only when BeerCategory and the marking catalogue are both empty.
					if (!SoldaFenPlugin.BeerCategory.Any() && !LanroVelHandler.ProductData.MarkingProducts.Any())
						return;

					PluginContext.Log.Info($"Проверка маркированного товара на готовность к оплате и закрытию заказа {obj.Order.Number}");

					UpdateProductsNameIfNecessary(obj, PluginMode.Marking);

					//Ещё раз проходим по всем позициям и делаем разделение маркированного товара
					ProcessingMarkingProducts(obj);

					// Read after processing, so the list reflects whatever that pass saved.
					var bottleList = LanroVelHelper.TryGetExternalData<List<MarkingProductExternalDataObject>>(obj.Order, "LanroVel_BottleBeer", obj.OperationService) ?? new List<MarkingProductExternalDataObject>();
					if (bottleList.Any(x => x == null))
					{
						bottleList = bottleList.Where(x => x != null).ToList();
					}

					obj.Order = obj.OperationService.GetOrderById(obj.Order.Id);

					// Unlike CheckBottlesForBill, items qualify by beer category or by marking
					// product id.
					var beerItems = obj.Order.Items.OfType<IOrderProductItem>()
						.Where(x => !x.Deleted && (x.Product.Category != null && SoldaFenPlugin.BeerCategory.Contains(x.Product.Category.Id) || LanroVelHandler.ProductData.MarkingProducts.Select(y => y.Id).Contains(x.Product.Id))).ToList();

					if (!beerItems.Any() && !bottleList.Any())
						return;

					sentryHandler.SetOrderTags(obj.Order);
					sentryHandler.AddOrderBeerItemsToScope(beerItems);
					sentryHandler.AddBottleListToScope(new List<MarkingProductExternalDataObject>(bottleList));
					
					var orderInfoBreadcrumb = new Dictionary<string, string>()
					{
						{"Number", obj.Order.Number.ToString()},
						{"Id", obj.Order.Id.ToString()},
						{"Items Count", obj.Order.Items.Count.ToString()},
						{"Order sum", obj.Order.ResultSum.ToString(CultureInfo.CurrentCulture)},
						{"ExtData", obj.OperationService.TryGetOrderExternalDataByKey(obj.Order, "LanroVel_BottleBeer")}
					};
					sentryHandler.AddBreadcrumb(orderInfoBreadcrumb, "Start CheckBottlesInOrder", SentryHandler.BreadcrumbType.@default, "Start", BreadcrumbLevel.Info);

					//проверка на удаленные позиции
					if (bottleList.Any(x => !beerItems.Select(s => s.Id).Contains(x.OrderItemId)))
					{
						// As in the keg check, records are removed only when their item is absent
						// from all non-deleted order items, which can be a narrower set than the
						// outer test against beerItems.
						foreach (var bottle in bottleList.ToArray().Where(x => !obj.Order.Items.Where(y => !y.Deleted).Select(s => s.Id).Contains(x.OrderItemId)))
						{
							PluginContext.Log.Info($"Для удаления найден объект {bottle.ProductName} - {bottle.OrderItemId}");
							var infoBreadcrumb = new Dictionary<string, string>()
							{
								{"BottleItem", JsonConvert.SerializeObject(bottle)}
							};
							sentryHandler.AddBreadcrumb(infoBreadcrumb, $"Для удаления найден объект {bottle.ProductName} - {bottle.OrderItemId}", SentryHandler.BreadcrumbType.debug, "Delete keg.", BreadcrumbLevel.Warning);
							if (bottleList.Contains(bottle))
							{
								bottleList.Remove(bottle);
							}
						}

						obj.Order = obj.OperationService.GetOrderById(obj.Order.Id);

						var newBottleList = JsonConvert.SerializeObject(bottleList);
						LanroVelHelper.TryAddOrderExternalData("LanroVel_BottleBeer", newBottleList, false, obj.Order, obj.OperationService);

						sentryHandler.CaptureMessage("В заказе были найдены неудаленные кеги!");
					}

					// An item passes only when it has a record, its Amount is at most 1, the first
					// record's Count equals that Amount, no record in the whole list has an empty
					// Cis, and no record in the list is forbidden or unvalidated. The last two
					// tests look at the whole list, so one bad record flags every item. For
					// example, two single bottles and one record with MarkStatus forbidden make
					// both fail.
					if (beerItems.Any(x =>
					{
						if (bottleList.Select(s => s.OrderItemId).Contains(x.Id) && x.Amount <= 1)
						{
							var bottles = bottleList.First(y => y.OrderItemId.Equals(x.Id));
							if (bottles.Count.Equals(x.Amount))
							{
								if (!bottleList.Any(y => string.IsNullOrEmpty(y.Cis)))
								{
									return bottleList.Any(y => y.MarkStatus == MarkStatus.forbidden || y.MarkStatus == MarkStatus.unvalidated);
								}
							}
						}

						return true;
					}))
					{
						PluginContext.Log.Info($"Найдены позиции маркированного товара, для которых не отсканирован код маркировки или код маркировки не прошёл валидацию!");
						obj.Order = obj.OperationService.GetOrderById(obj.Order.Id);

						obj.ViewManager?.ShowOkPopup("Внимание!", $"Не для всех позиций отсканирован код маркировки или код маркировки не прошёл валидацию!");
						var lanroVelItems = LanroVelHelper.TryGetExternalData<List<MarkingProductExternalDataObject>>(obj.Order, "LanroVel_BottleBeer", obj.OperationService) ?? new List<MarkingProductExternalDataObject>();
						if (lanroVelItems.Any(x => x == null))
						{
							lanroVelItems = lanroVelItems.Where(x => x != null).ToList();
						}

						// The window opens only when at least one item is a single unit and a
						// ViewManager is present; otherwise lanroVelItems stays as read before the
						// window.
						if (beerItems.Any(x => x.Amount <= 1))
						{
							if (obj.ViewManager != null)
							{
								UiMark.ShowLanroVelItemsWpf(lanroVelItems, obj.ViewManager, obj.OperationService, obj.Order);
							}

							lanroVelItems = LanroVelHelper.TryGetExternalData<List<MarkingProductExternalDataObject>>(obj.Order, "LanroVel_BottleBeer", obj.OperationService) ?? new List<MarkingProductExternalDataObject>();
							if (lanroVelItems.Any(x => x == null))
							{
								lanroVelItems = lanroVelItems.Where(x => x != null).ToList();
							}

						}

						// After the window closes, the operation is blocked only when a record has
						// neither Cis nor Gtin. Forbidden or unvalidated records reach the return
						// below and let the operation go on, unless items still have an amount
						// above 1: those go on, with the list read after the window, to the
						// split-and-cancel step at the end.
						if (lanroVelItems.Any(x => string.IsNullOrEmpty(x.Cis) && string.IsNullOrEmpty(x.Gtin)))
						{
							sentryHandler.AddBreadcrumb(null, "Не для всех позиций отсканирован код маркировки!!", SentryHandler.BreadcrumbType.error,
								"Not all items are processed!", BreadcrumbLevel.Warning);
							sentryHandler.CaptureException(new OperationCanceledException($"Не для всех позиций отсканирован код маркировки!"));
							throw new OperationCanceledException($"Не для всех позиций отсканирован код маркировки!");
						}

						// With no multi-unit items, the check ends here and the operation goes on.
						if (!beerItems.Any(x => x.Amount > 1))
							return;

						bottleList = lanroVelItems;
					}

					// Reached when every item passed the test above, or when multi-unit items
					// remain. A null record, or one with neither Cis nor Gtin, leads to nulls
					// being removed, the list saved, the records reconciled again, and the
					// operation cancelled.
					if (bottleList.Any(x => x == null || (string.IsNullOrEmpty(x.Cis) && string.IsNullOrEmpty(x.Gtin))))
					{
						PluginContext.Log.Info($"Найден null в списке маркированного товара. Необходимо обработать его еще раз");
						bottleList.RemoveAll(x => x == null);
						LanroVelHelper.TryAddOrderExternalData("LanroVel_BottleBeer", JsonConvert.SerializeObject(bottleList), false, obj.Order, obj.OperationService);

						ProcessingMarkingProducts(obj);
						
						throw new OperationCanceledException("Найдена необработанная позиция маркированного товара. Отсканируйте код маркировки еще раз!");
					}

					// Items with Amount above 1 are split through ProcessingMarkingProducts, and
					// the operation is cancelled so the user can repeat it.
					if (beerItems.Any(x => x.Amount > 1))
					{
						PluginContext.Log.Info($"Найдена неразделанная позиция в списке маркированного товара. Необходимо обработать его еще раз");
						ProcessingMarkingProducts(obj);
						throw new OperationCanceledException($"Найдена неразделанная позиция в списке маркированного товара. Выполните операция повторно!");
					}
				}
			}
			catch (Exception ex)
			{
				// Only the message is logged; throw; rethrows with the original stack trace.
				PluginContext.Log.Error($"{ex.Message}");
				throw;
			}
		}

		#endregion
	}
}
