/*
 * Builds a sale receipt header for JSON from an order, the host terminal and the current shift.
 */
using System;
using System.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;

namespace Get.Front.SoldaFen.ApiClients.LanroVelApiClient.DTOs
{
	public class Receipt
	{
		public Receipt()
		{

		}

		/// <summary>
		/// Number is the first fiscal cheque number not equal to 0, and Date is local time without
		/// an offset. Shift prefers the cafe session's main desk number and falls back to the
		/// stored record for the host terminal; it stays null when neither exists.
		/// </summary>
		public Receipt(IOrder order)
		{
			Identity = order.Id.ToString();
			Date = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
			Number = order.FiscalChequeNumbers.FirstOrDefault(x => !x.Equals(0)).ToString();
			CashMachine = PluginContext.Operations.GetHostTerminal().Name;
			Shift = SoldaFenPlugin.CurrentCafeSessionMainDeskNumber ?? SoldaFenPlugin.TerminalStorageService.GetById(PluginContext.Operations.GetHostTerminal().Id)?.ShiftNumber;
			Type = "SALE";
		}
		
		/// <summary>
		/// Works like the order constructor, except that Number is the given document number
		/// instead of a fiscal cheque number.
		/// </summary>
		public Receipt(IOrder order, int documentNumber)
		{
			Identity = order.Id.ToString();
			Date = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
			Number = documentNumber.ToString();
			CashMachine = PluginContext.Operations.GetHostTerminal().Name;
			Shift = SoldaFenPlugin.CurrentCafeSessionMainDeskNumber ?? SoldaFenPlugin.TerminalStorageService.GetById(PluginContext.Operations.GetHostTerminal().Id)?.ShiftNumber;
			Type = "SALE";
		}
		
		[Newtonsoft.Json.JsonProperty("identity")]
		public string Identity { get; set; }

		[Newtonsoft.Json.JsonProperty("date")]
		public string Date { get; set; }

		[Newtonsoft.Json.JsonProperty("number")]
		public string Number { get; set; }

		[Newtonsoft.Json.JsonProperty("cashMachine")]
		public string CashMachine { get; set; }

		[Newtonsoft.Json.JsonProperty("shift")]
		public string Shift { get; set; }
		
		[Newtonsoft.Json.JsonProperty("type")]
		public string Type { get; set; }
	}
}
