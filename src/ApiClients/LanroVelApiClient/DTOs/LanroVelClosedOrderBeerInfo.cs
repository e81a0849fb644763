using Newtonsoft.Json;

namespace Get.Front.SoldaFen.ApiClients.LanroVelApiClient.DTOs
{
	/// <summary>
	/// Adds receipt identity and date to the items inherited from LanroVelClosedOrder.
	/// </summary>
	public class LanroVelClosedOrderBeerInfo : LanroVelClosedOrder
	{
		[JsonProperty("identity")]
		public string Identity { get; set; }
		
		[JsonProperty("date")]
		public string Date { get; set; }
	}
}
