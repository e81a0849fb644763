/*
 * Prepares an order's receipt lines before printing and asks for confirmation before a Z report.
 * BeforeDoCheckAction reads the order's keg records, stored as JSON under an external-data key. It
 * matches each sale to those records by product and pour count, writes the keg's marking code and
 * fixed classification values onto the sale, and replaces the sale's amount with the poured
 * volume. Matched records leave the working list so later sales cannot reuse them. The other hooks
 * do nothing.
 */
using Newtonsoft.Json;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Devices;
using Resto.Front.Api.UI;
using Resto.Front.Api;
using System;
using System.Linq;
using Get.Front.SoldaFen.Models;
using Get.Front.SoldaFen.Models.DTOs;

namespace LormeDor.Front.DejavooSpinIntegration
{
    public class ChequeTaskProcessor : IChequeTaskProcessor
	{
		/// <summary>
		/// These fixed values are copied onto every sale that matches a keg record; unmatched sales
		/// are left as they are.
		/// </summary>
		private const string TaricCode = "2203 00 090 0";
		private const string ItemCategory = "31";
		private const int Unit = 41;
		private const int Status = 1;

		public bool IsPrimary { get => true; }

		public void AfterDoCheckAction(ChequeTask chequeTask, PostResult result, ICashRegisterInfo device, IViewManager viewManager)
		{
		}

		public void AfterPayIn(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager)
		{
		}

		public void AfterPayOut(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager)
		{
		}

		public void AfterXReport(ICashRegisterInfo device, PostResult result, IViewManager viewManager)
		{
		}

		public void AfterZReport(ICashRegisterInfo device, PostResult result, IUser authUser, IViewManager viewManager)
		{
		}

		public BeforeDoCheckActionResult BeforeDoCheckAction(ChequeTask chequeTask, ICashRegisterInfo device, CashRegisterChequeExtensions chequeExtensions, IViewManager viewManager)
		{
			int minAmount = 1;
			// The order id is recorded for refunds before any matching, so it is added even when
			// the order has no keg data or matching later throws.
			if (chequeTask.IsRefund)
			{
				LanroVelHandler.RefundedOrder.Add(chequeTask.OrderId);
			}

			var orderInfo = PluginContext.Operations.GetOrderById(chequeTask.OrderId);
			var closedOrderBeerInfo = new LanroVelClosedOrderBeerInfo();
			try
			{
				// When the stored data is null or empty, the sales are returned unchanged and
				// nothing is logged.
				var orderExternalData = PluginContext.Operations.TryGetOrderExternalDataByKey(orderInfo, "LanroVel_KegsBeer");
				var closedOrderBeerInfoItems = new System.Collections.Generic.List<LanroVelClosedOrderBeerInfoItem>();
				if (!string.IsNullOrEmpty(orderExternalData))
				{
					var kegExternalDataInfos = JsonConvert.DeserializeObject<System.Collections.Generic.List<KegExternalDataObject>>(orderExternalData);
					foreach (var sale in chequeTask.Sales)
					{
						// Sales above one unit are matched against single-pour keg records, one
						// record per pour and no more records than the sale's amount; smaller
						// amounts are matched by exact count.
						if (sale.Amount > minAmount)
						{
							var externalDataObjects = new System.Collections.Generic.List<KegExternalDataObject>();
							// Take reads its count once, before the loop starts, so changing
							// sale.Amount inside the loop does not shorten it. With Amount 3 and
							// only two single-pour records, both records are used.
							foreach (var kegExternalDataInfo in kegExternalDataInfos.Where(x => x.Dish.Id == sale.ProductId && x.Count == 1).Take((int)sale.Amount).ToList())
							{
								if (kegExternalDataInfo != null)
								{
									if (sale.Ffd12 == null)
									{
										sale.Ffd12 = new Ffd12ChequeSaleData(null, null, null, null, null, 0);
									}
									// Spaces in the keg code become the ASCII group separator
									// character, and the same value goes to both CommodityMark and
									// the FFD marking code.
									sale.CommodityMark = kegExternalDataInfo.Taps.Keg.Cis.Replace(" ", "\x1d");
									sale.TaricCode = TaricCode;
									sale.ItemCategory = ItemCategory;
									sale.Ffd12.MarkingCode = kegExternalDataInfo.Taps.Keg.Cis.Replace(" ", "\x1d");
									sale.Ffd12.Status = Status;
									sale.Ffd12.Unit = Unit;
									// Amount is replaced by the volume of all pours taken so far,
									// so the printed quantity comes from the keg records, not the
									// order line.
									sale.Amount = externalDataObjects.Sum(x => x.Volume) + kegExternalDataInfo.Volume;
									externalDataObjects.Add(kegExternalDataInfo);
									var beerInfoItem = new LanroVelClosedOrderBeerInfoItem(kegExternalDataInfo, kegExternalDataInfo.Taps.Keg, kegExternalDataInfo.Volume);
									closedOrderBeerInfoItems.Add(beerInfoItem);
								}
							}

							// The query was materialized with ToList, so removing records here
							// does not disturb the loop above. It keeps a later sale of the same
							// product from matching these pours again.
							foreach (var externalDataObject in externalDataObjects)
							{
								kegExternalDataInfos.Remove(externalDataObject);
							}
						}
						else
						{
							// For an amount of 1 or less, only the first record whose Count equals
							// the amount is used. For example, Amount 1 with a record of Count 1
							// and Volume 0.4 leaves Amount at 0.4.
							var kegExternalDataInfo = kegExternalDataInfos.FirstOrDefault(x => x.Dish.Id == sale.ProductId && x.Count == sale.Amount);
							if (kegExternalDataInfo != null)
							{
								if (sale.Ffd12 == null)
								{
									sale.Ffd12 = new Ffd12ChequeSaleData(null, null, null, null, null, 0);
								}
								sale.TaricCode = TaricCode;
								sale.ItemCategory = ItemCategory;
								sale.CommodityMark = kegExternalDataInfo.Taps.Keg.Cis.Replace(" ", "\x1d");
								sale.Ffd12.MarkingCode = kegExternalDataInfo.Taps.Keg.Cis.Replace(" ", "\x1d");
								sale.Ffd12.Status = Status;
								sale.Ffd12.Unit = Unit;
								sale.Amount = kegExternalDataInfo.Volume;
								kegExternalDataInfos.Remove(kegExternalDataInfo);
								var beerInfoItem = new LanroVelClosedOrderBeerInfoItem(kegExternalDataInfo, kegExternalDataInfo.Taps.Keg, kegExternalDataInfo.Volume);
								closedOrderBeerInfoItems.Add(beerInfoItem);
							}
						}
					}

					PluginContext.Log.Info($"BeforeDoCheckAction:\n" +
                        $"KegExternalDataInfos: {orderExternalData}\n" +
                        $"ChequeTask: {JsonConvert.SerializeObject(chequeTask)}");
				}
			}
			catch (Exception ex)
			{
				// Any failure is only logged, and the sales still go back with whatever changes
				// were made before the exception.
				PluginContext.Log.Error($"[ChequeTaskProcessor] {ex}");
			}

			// The Sales collection that was edited in place is the one returned.
			return new BeforeDoCheckActionResult
			{
				Sales = chequeTask.Sales
			};
		}

		public void BeforePayIn(ICashRegisterInfo device, decimal sumToPayIn, bool isCloseSession, IUser cashier, IViewManager viewManager)
		{
		}

		public void BeforePayOut(ICashRegisterInfo device, decimal availableSum, ref decimal sumToPayOut, bool isCloseSession, IUser cashier, IViewManager viewManager)
		{
		}

		public void BeforeXReport(ICashRegisterInfo device, IUser authUser, IViewManager viewManager)
		{
		}

		public void BeforeZReport(ICashRegisterInfo device, decimal cashRest, IUser authUser, IViewManager viewManager)
		{
			// The popup asks the cashier whether unscanned empty cocktail bottles remain and
			// whether to continue closing the shift. Answering no throws, so the exception reaches
			// the caller instead of the hook returning normally.
			if (!viewManager.ShowYesNoPopup("Внимание!", "Проверьте остались ли неотсканированные пустые бутылки для коктелей?\nПродолжить закрытие смены?"))
			{
				throw new OperationCanceledException();
			}
		}
	}
}
