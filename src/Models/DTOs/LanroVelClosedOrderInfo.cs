/*
 * A closed order's alcohol report: the order type, a receipt built from the order, and the
 * hard-alcohol lines.
 */
using Newtonsoft.Json;
using Resto.Front.Api.Data.Orders;
using System.Collections.Generic;

namespace Get.Front.SoldaFen.Models.DTOs
{
    public class LanroVelClosedOrderInfo
    {
        public LanroVelClosedOrderInfo() { }

        public LanroVelClosedOrderInfo(IOrder order, List<HardAlcoItem> items, bool orderIsBanquetOrder)
        {
            // Banquet orders are sent as "BANKET" and all others as "DEFAULT".
            OrderType = orderIsBanquetOrder ? "BANKET" : "DEFAULT";
            // Receipt's constructor reads the host terminal and the plugin's shift state at this
            // moment.
            Receipt = new Receipt(order);
            // Stores the caller's list reference itself, so later changes to that list show here.
            Items = items;
        }

        [JsonProperty("orderType")]
        public string OrderType { get; set; } = "DEFAULT";
        [JsonProperty("receipt")]
        public Receipt Receipt { get; set; }
        [JsonProperty("items")]
        public List<HardAlcoItem> Items { get; set; }
    }
}
