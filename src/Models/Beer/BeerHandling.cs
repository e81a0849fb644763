/*
 * Keeps a JSON list of keg records, one per draught-beer order line, in step with a non-delivery
 * order each time its items change. Processing reads the stored list, then, inside a current-order
 * edit, splits the lines of new orders, finds the keg-beer lines, and creates, resizes or drops
 * records so they match the lines that remain. In hard mode on a new order, a line with no record
 * makes the user pick a tap and enter a volume in milliliters. Otherwise the record is filled from
 * the configured tap and dish volume. The list is written back only when something changed and the
 * order is neither deleted nor closed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Get.Front.SoldaFen.Models.Beer
{
	/// <summary>
	/// Links each draught-beer order line to a keg record (tap, per-unit volume, count) kept as
	/// JSON under "LanroVel_KegsBeer" in the order's external data.
	/// </summary>
	public class BeerHandling : Get.Front.SoldaFen.Models.Interfaces.IHandling
	{
		public BeerHandling()
		{
		}

		/// <summary>
		/// Only the IOrderProductItem entries of products are used, and inside the edit they are
		/// replaced by the keg-beer lines found in the order itself.
		/// </summary>
		public void Processing(Resto.Front.Api.Data.Orders.IOrder order, System.Collections.Generic.IEnumerable<object> products)
		{
			// Changes made while IsChangedByPlugin is set are ignored, so the edits this handler
			// makes do not re-enter it. This is checked before the try, so such a call does not
			// clear the flag in the outer finally.
			if (LanroVelHandler.IsChangedByPlugin)
			{
				return;
			}
			try
			{
				List<Resto.Front.Api.Data.Orders.IOrderProductItem> orderBeer;
				List<Get.Front.SoldaFen.Models.Beer.KegExternalDataObject> kegsList;
				bool isUpdate;
				// Delivery orders are ignored.
				if (!(order is Resto.Front.Api.Data.Orders.IDeliveryOrder))
				{
					Resto.Front.Api.PluginContext.Log.Info(string.Format("Измение заказа для разливного пива - {0}({1})", order.Number, order.Id));
					orderBeer = products.OfType<Resto.Front.Api.Data.Orders.IOrderProductItem>().ToList<Resto.Front.Api.Data.Orders.IOrderProductItem>();
					isUpdate = false;
					// The flag is set before any edit, so the external-data write and the item
					// splits below do not start this handler again.
					LanroVelHandler.IsChangedByPlugin = true;
					// A missing key yields null, which becomes an empty list, so an order with no
					// stored records starts with none.
					kegsList = (Get.Front.SoldaFen.Models.Helpers.LanroVelHelper.TryGetExternalData<System.Collections.Generic.List<Get.Front.SoldaFen.Models.Beer.KegExternalDataObject>>(order, "LanroVel_KegsBeer", null) ?? new System.Collections.Generic.List<Get.Front.SoldaFen.Models.Beer.KegExternalDataObject>());
					// Null entries are dropped because the lookups below read x.OrderItemId and
					// would throw on them.
					if (kegsList.Any((Get.Front.SoldaFen.Models.Beer.KegExternalDataObject x) => x == null))
					{
						kegsList = kegsList.Where((Get.Front.SoldaFen.Models.Beer.KegExternalDataObject x) => x != null).ToList<Get.Front.SoldaFen.Models.Beer.KegExternalDataObject>();
					}
					// Item2 of the tuple is used for reloading the order and writing data, and
					// Item3 is used for the tap and volume dialogs.
					Resto.Front.Api.PluginContext.Operations.TryEditCurrentOrder(delegate(ValueTuple<Resto.Front.Api.Data.Orders.IOrder, Resto.Front.Api.IOperationService, Resto.Front.Api.UI.IViewManager> obj)
					{
						// Records hold volumes in liters, while the dialogs work in milliliters,
						// so values are divided or multiplied by this.
						int millilitersPerLiter = 1000;
						try
						{
							// Lines are split only while the order is still New.
							if (order.Status == Resto.Front.Api.Data.Orders.OrderStatus.New)
							{
								Get.Front.SoldaFen.Models.Helpers.LanroVelHelper.SplitOrderItems(orderBeer, false, obj.Item2, order);
							}
							System.Collections.Generic.List<object> beerProducts;
							// With no keg-beer lines the edit ends here: nothing is saved and the
							// delegate's finally clears the flags.
							if (!Get.Front.SoldaFen.Models.Helpers.BeerHelper.TryFindKegsBeerInOrder(order, out beerProducts))
							{
								return;
							}
							orderBeer = beerProducts.OfType<Resto.Front.Api.Data.Orders.IOrderProductItem>().ToList<Resto.Front.Api.Data.Orders.IOrderProductItem>();
							// The order is reloaded by Id so that later reads see it after the
							// splits, not the object passed in.
							order = obj.Item2.GetOrderById(order.Id);
							kegsList = (Get.Front.SoldaFen.Models.Helpers.LanroVelHelper.TryGetExternalData<System.Collections.Generic.List<Get.Front.SoldaFen.Models.Beer.KegExternalDataObject>>(order, "LanroVel_KegsBeer", null) ?? new System.Collections.Generic.List<Get.Front.SoldaFen.Models.Beer.KegExternalDataObject>());
							if (kegsList.Any((Get.Front.SoldaFen.Models.Beer.KegExternalDataObject x) => x == null))
							{
								kegsList = kegsList.Where((Get.Front.SoldaFen.Models.Beer.KegExternalDataObject x) => x != null).ToList<Get.Front.SoldaFen.Models.Beer.KegExternalDataObject>();
							}
							foreach (Resto.Front.Api.Data.Orders.IOrderProductItem orderProd in orderBeer)
							{
								// Lines whose product has no configured keg beer get no record.
								Get.Front.SoldaFen.Models.DTOs.KegsBeer kegsBeer = LanroVelHandler.ProductData.KegsBeer.FirstOrDefault((Get.Front.SoldaFen.Models.DTOs.KegsBeer x) => x.Dish.Id == orderProd.Product.Id);
								if (kegsBeer != null)
								{
									Get.Front.SoldaFen.Models.Beer.KegExternalDataObject kegExternalDataObject = kegsList.FirstOrDefault((Get.Front.SoldaFen.Models.Beer.KegExternalDataObject x) => x.OrderItemId == orderProd.Id);
									// The interactive path runs only in hard mode and only for New
									// orders. Every other case falls to the automatic branches
									// below.
									if (Get.Front.SoldaFen.Properties.Settings.Default.IsHardModeBeer && order.Status == Resto.Front.Api.Data.Orders.OrderStatus.New)
									{
										if (kegExternalDataObject != null)
										{
											// The record is rebuilt for the new amount, keeping
											// its tap and per-unit volume. For example,
											// FirstVolume 0.5 with a new amount of 3 gives Volume
											// 1.500. A record whose count is unchanged is left as
											// it is.
											if (kegExternalDataObject.Count != orderProd.Amount)
											{
												Resto.Front.Api.PluginContext.Log.Info(string.Format("Изменение кол-во для позиции в заказе: {0} - {1}", orderProd.Product.Name, orderProd.Id));
												kegsList.Remove(kegExternalDataObject);
												KegExternalDataObject tapData = new KegExternalDataObject
												{
													OrderItemId = orderProd.Id,
													Dish = kegExternalDataObject.Dish,
													Taps = kegExternalDataObject.Taps,
													Volume = Math.Round(kegExternalDataObject.FirstVolume * orderProd.Amount, 3, MidpointRounding.AwayFromZero),
													FirstVolume = kegExternalDataObject.FirstVolume,
													Count = orderProd.Amount,
													ProductName = (((orderProd.Size != null) ? (orderProd.Product.Name + " " + orderProd.Size.Name) : null) ?? orderProd.Product.Name)
												};
												kegsList.Add(tapData);
												isUpdate = true;
											}
										}
										else
										{
											Resto.Front.Api.PluginContext.Log.Info(string.Format("Выбор крана для позиции в заказе: {0} - {1}", orderProd.Product.Name, orderProd.Id));
											int tapIndex;
											// A single tap is taken without asking. Otherwise the
											// chooser is shown, and a result of -1 is treated as
											// no tap chosen.
											if (kegsBeer.Taps.Count != 1)
											{
												tapIndex = obj.Item3.ShowChooserPopup("Выберите кран для:\n" + orderProd.Product.Name, kegsBeer.Taps.Select((Get.Front.SoldaFen.Models.DTOs.Taps x) => x.Name).ToList<string>(), -1, Resto.Front.Api.UI.ButtonWidth.Wide);
											}
											else
											{
												tapIndex = 0;
											}
											if (tapIndex != -1)
											{
												Resto.Front.Api.PluginContext.Log.Info("orderItem.Product.MeasuringUnitName == " + orderProd.Product.MeasuringUnitName);
												// A positive configured dish volume in liters
												// becomes milliliters and is truncated by
												// Decimal.ToInt32, so 0.5 becomes 500. A null or
												// non-positive volume opens the input dialog
												// instead.
												Resto.Front.Api.Data.View.NumberInputDialogResult numberInputDialogResult = (kegsBeer.Dish.Volume > 0m) ? new Resto.Front.Api.Data.View.NumberInputDialogResult(Decimal.ToInt32(kegsBeer.Dish.Volume.Value * millilitersPerLiter)) : (obj.Item3.ShowInputDialog("Введите объем в мл\nДля позиции " + orderProd.Product.Name, Resto.Front.Api.Data.View.InputDialogTypes.Number, 0) as Resto.Front.Api.Data.View.NumberInputDialogResult);
												if (numberInputDialogResult != null)
												{
													// For example, 500 ml with amount 2 gives Volume
													// Math.Round(500 × 2 / 1000, 3) = 1.000 and
													// FirstVolume 0.5.
													KegExternalDataObject tapData = new KegExternalDataObject
													{
														OrderItemId = orderProd.Id,
														Dish = kegsBeer.Dish,
														Taps = kegsBeer.Taps[tapIndex],
														Volume = Math.Round(Convert.ToDecimal(numberInputDialogResult.Number) * orderProd.Amount / millilitersPerLiter, 3, MidpointRounding.AwayFromZero),
														Count = orderProd.Amount,
														FirstVolume = (Convert.ToDecimal(numberInputDialogResult.Number) / millilitersPerLiter),
														ProductName = ((orderProd.Size != null) ? (orderProd.Product.Name + " " + orderProd.Size.Name) : orderProd.Product.Name)
													};
													order = obj.Item2.GetOrderById(order.Id);
													kegsList.Add(tapData);
													isUpdate = true;
												}
												else if (numberInputDialogResult == null)
												{
													// When the dialog gives no number result, a record
													// with no tap and zero volume is still stored. On
													// the next run the line then takes the count-change
													// path instead of prompting again, and the user is
													// told to pick a tap in the menu.
													KegExternalDataObject tapData = new KegExternalDataObject
													{
														OrderItemId = orderProd.Id,
														Dish = kegsBeer.Dish,
														Taps = null,
														Volume = 0m,
														Count = orderProd.Amount,
														FirstVolume = 0m,
														ProductName = ((orderProd.Size != null) ? (orderProd.Product.Name + " " + orderProd.Size.Name) : orderProd.Product.Name)
													};
													order = obj.Item2.GetOrderById(order.Id);
													kegsList.Add(tapData);
													isUpdate = true;
													obj.Item2.AddErrorMessage("Необходимо выбрать кран для " + orderProd.Product.Name + " в меню LanroVel Beer", "LanroVel", TimeSpan.FromSeconds(15.0));
												}
											}
											else if (tapIndex == -1)
											{
												// When no tap is chosen, the same placeholder record
												// and message are used as when no volume is entered.
												KegExternalDataObject tapData = new KegExternalDataObject
												{
													OrderItemId = orderProd.Id,
													Dish = kegsBeer.Dish,
													Taps = null,
													Volume = 0m,
													Count = orderProd.Amount,
													FirstVolume = 0m,
													ProductName = ((orderProd.Size != null) ? (orderProd.Product.Name + " " + orderProd.Size.Name) : orderProd.Product.Name)
												};
												order = obj.Item2.GetOrderById(order.Id);
												kegsList.Add(tapData);
												isUpdate = true;
												obj.Item2.AddErrorMessage("Необходимо выбрать кран для " + orderProd.Product.Name + " в меню LanroVel Beer", "LanroVel", TimeSpan.FromSeconds(15.0));
											}
										}
									}
									else if (kegExternalDataObject == null)
									{
										// The record is built automatically. A tap is set only
										// when exactly one is configured, and the volume is 0 when
										// the dish volume is null or not positive.
										KegExternalDataObject tapData = new KegExternalDataObject
										{
											OrderItemId = orderProd.Id,
											Dish = kegsBeer.Dish,
											Taps = ((kegsBeer.Taps.Count == 1) ? kegsBeer.Taps[0] : null),
											Volume = ((kegsBeer.Dish.Volume > 0m) ? Math.Round(kegsBeer.Dish.Volume.Value * orderProd.Amount, 3, MidpointRounding.AwayFromZero) : 0m),
											Count = orderProd.Amount,
											FirstVolume = ((kegsBeer.Dish.Volume > 0m) ? kegsBeer.Dish.Volume.Value : 0m),
											ProductName = ((orderProd.Size != null) ? (orderProd.Product.Name + " " + orderProd.Size.Name) : orderProd.Product.Name)
										};
										order = obj.Item2.GetOrderById(order.Id);
										kegsList.Add(tapData);
										isUpdate = true;
									}
									else if (kegExternalDataObject.Count != orderProd.Amount)
									{
										// The amount changed outside the interactive path, so the
										// record is rebuilt as in hard mode. A placeholder with
										// FirstVolume 0 stays at Volume 0.
										Resto.Front.Api.PluginContext.Log.Info(string.Format("Изменение кол-во для позиции в заказе: {0} - {1}", orderProd.Product.Name, orderProd.Id));
										kegsList.Remove(kegExternalDataObject);
										KegExternalDataObject tapData = new KegExternalDataObject
										{
											OrderItemId = orderProd.Id,
											Dish = kegExternalDataObject.Dish,
											Taps = kegExternalDataObject.Taps,
											Volume = Math.Round(kegExternalDataObject.FirstVolume * orderProd.Amount, 3, MidpointRounding.AwayFromZero),
											FirstVolume = kegExternalDataObject.FirstVolume,
											Count = orderProd.Amount,
											ProductName = ((orderProd.Size != null) ? (orderProd.Product.Name + " " + orderProd.Size.Name) : orderProd.Product.Name)
										};
										kegsList.Add(tapData);
										isUpdate = true;
									}
								}
							}
							order = obj.Item2.GetOrderById(order.Id);
							// No keg-beer lines remain, so all stored records are dropped.
							if (!orderBeer.Any<Resto.Front.Api.Data.Orders.IOrderProductItem>() && kegsList.Any<Get.Front.SoldaFen.Models.Beer.KegExternalDataObject>())
							{
								kegsList = new System.Collections.Generic.List<Get.Front.SoldaFen.Models.Beer.KegExternalDataObject>();
								isUpdate = true;
							}
							// Stale records are searched for only when the record count differs
							// from the line count. A record is dropped when its OrderItemId is not
							// the Id of any non-deleted root item in the reloaded order.
							if (orderBeer.Count<Resto.Front.Api.Data.Orders.IOrderProductItem>() != kegsList.Count<Get.Front.SoldaFen.Models.Beer.KegExternalDataObject>())
							{
								// The records to delete are collected into an array before any
								// removal, so kegsList is not changed while it is being filtered.
								KegExternalDataObject[] kegsSnapshot = kegsList.ToArray();
								Func<KegExternalDataObject, bool> predicate = (KegExternalDataObject x) => !order.Items.Where((Resto.Front.Api.Data.Orders.IOrderRootItem y) => !y.Deleted).Select((Resto.Front.Api.Data.Orders.IOrderRootItem s) => s.Id).Contains(x.OrderItemId);
								KegExternalDataObject[] kegsForDelete = kegsSnapshot.Where(predicate).ToArray<KegExternalDataObject>();
								for (int i = 0; i < kegsForDelete.Length; i++)
								{
									KegExternalDataObject deleteKeg = kegsForDelete[i];
									Resto.Front.Api.PluginContext.Log.Info(string.Format("Для удаления найден объект {0} - {1}", deleteKeg.ProductName, deleteKeg.OrderItemId));
									kegsList.Remove(deleteKeg);
									isUpdate = true;
								}
							}
							// The whole list is serialized and written back under the same key,
							// and only if this run changed something.
							if (isUpdate)
							{
								order = obj.Item2.GetOrderById(order.Id);
								string json = JsonConvert.SerializeObject(kegsList);
								if (order.Status != Resto.Front.Api.Data.Orders.OrderStatus.Deleted && order.Status != Resto.Front.Api.Data.Orders.OrderStatus.Closed)
								{
									Get.Front.SoldaFen.Models.Helpers.LanroVelHelper.TryAddOrderExternalData("LanroVel_KegsBeer", json, false, order, obj.Item2);
								}
							}
						}
						catch (Exception ex)
						{
							// These two exception types end the edit silently. Any other exception
							// is logged, and the records gathered so far are not written.
							if (ex is OperationCanceledException || ex is NotSupportedException)
							{
								return;
							}
							Resto.Front.Api.PluginContext.Log.Error("Ошибка в процессинге разливного пива - " + ex.Message);
						}
						finally
						{
							// The flags are reset whether the edit body finished, returned early
							// or threw.
							LanroVelHandler.IsDeletingItem = false;
							LanroVelHandler.IsChangedByPlugin = false;
						}
					});
					return;
				}
			}
			catch (Exception ex)
			{
				// Errors outside the edit delegate, including those raised while reading the
				// stored list, are logged and the call just returns.
				Resto.Front.Api.PluginContext.Log.Error(ex.Message);
				return;
			}
			finally
			{
				// This finally runs once TryEditCurrentOrder returns, and also for delivery
				// orders, so the flags are cleared whether or not the edit delegate runs.
				LanroVelHandler.IsDeletingItem = false;
				LanroVelHandler.IsChangedByPlugin = false;
			}
		}
	}
}
