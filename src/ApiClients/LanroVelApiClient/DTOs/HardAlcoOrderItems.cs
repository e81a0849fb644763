/*
 * Wraps a list of HardAlcoItem objects under the JSON key "orderItems".
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Get.Front.SoldaFen.ApiClients.LanroVelApiClient.DTOs
{
	public class HardAlcoOrderItems
	{
		[JsonProperty("orderItems")]
		public List<HardAlcoItem> HardAlcoItems { get; set; }
	}
}
