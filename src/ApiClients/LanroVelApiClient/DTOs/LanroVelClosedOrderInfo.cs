/*
 * Builds the closed-order body for one order from a receipt, the order lines and an order type.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;

namespace Get.Front.SoldaFen.ApiClients.LanroVelApiClient.DTOs
{
	public class LanroVelClosedOrderInfo : LanroVelClosedOrder
	{
		public LanroVelClosedOrderInfo()
		{
			
		}
		
		/// <summary>
		/// A banquet order gets "BANKET" and any other order gets "DEFAULT". Items are cast to
		/// object so they fit the base list, and Receipt reads the order and the host terminal as
		/// it is built.
		/// </summary>
		public LanroVelClosedOrderInfo(IOrder order, List<HardAlcoItem> items, bool orderIsBanquetOrder)
		{
			OrderType = orderIsBanquetOrder ? "BANKET" : "DEFAULT";
			Receipt = new Receipt(order);
			Items = items.Cast<object>().ToList();
		}
		
		[JsonProperty("receipt")]
		public Receipt Receipt { get; set; }
		
		[JsonProperty("orderType")]
        public string OrderType { get; set; } = "DEFAULT";
	}
}
