/*
 * Serves as the base for closed-order bodies. The item list is untyped, so subclasses can put any
 * item type under "items".
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Get.Front.SoldaFen.ApiClients.LanroVelApiClient.DTOs
{
	public class LanroVelClosedOrder
	{
		[JsonProperty("items")]
		public List<object> Items { get; set; }
	}
}
