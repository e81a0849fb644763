/*
 * A sale receipt header: order identity, date, fiscal cheque number, cash machine name, shift and
 * type. The order constructor fills it from the order, the host terminal and the plugin's static
 * session state. Date is written through CustomDateTimeConverter.
 */
using System;
using Newtonsoft.Json;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api;

namespace Get.Front.SoldaFen.Models.DTOs
{
    public class Receipt
    {
        public Receipt() { }

        public Receipt(IOrder order)
        {
            Identity = order.Id.ToString();
            // Uses the local time when the receipt is built, not the time of the order.
            Date = DateTime.Now;
            Number = order.FiscalChequeNumber.ToString();
            CashMachine = PluginContext.Operations.GetHostTerminal().Name;
            // Prefers the main desk session number. When that is null, it uses ShiftNumber from
            // the cached TerminalData of the host terminal, and that getter itself reads plugin
            // session state.
            Shift = SoldaFenPlugin.CurrentCafeSessionMainDeskNumber ?? SoldaFenPlugin.NotSendedCache.GetTerminalDataById(PluginContext.Operations.GetHostTerminal().Id).ShiftNumber;
            // Every receipt built from an order is of type "SALE".
            Type = "SALE";
        }
        [JsonProperty("identity")]
        public string Identity { get; set; }
        [JsonProperty("date"), JsonConverter(typeof(CustomDateTimeConverter))]
        public DateTime Date { get; set; }
        [JsonProperty("number")]
        public string Number { get; set; }
        [JsonProperty("cashMachine")]
        public string CashMachine { get; set; }
        [JsonProperty("shift")]
        public string Shift { get; set; }
        [JsonProperty("type")]
        public string Type { get; set; }
    }
}
