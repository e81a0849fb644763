/*
 * Wraps one Receipt under the JSON key "receipt" for serialization.
 */
using Newtonsoft.Json;

namespace Get.Front.SoldaFen.ApiClients.LanroVelApiClient.DTOs
{
	public class HardAlcoOrderReceipt
	{
		[JsonProperty("receipt")]
		public Receipt Receipt { get; set; }
	}
}
