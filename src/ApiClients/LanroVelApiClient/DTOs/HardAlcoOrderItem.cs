/*
 * Wraps a single HardAlcoItem under the JSON key "orderItem".
 */
using Newtonsoft.Json;

namespace Get.Front.SoldaFen.ApiClients.LanroVelApiClient.DTOs
{
	public class HardAlcoOrderItem
	{
		[JsonProperty("orderItem")]
		public HardAlcoItem HardAlcoItem { get; set; }
	}
}
