/*
 * Describes one scanned mark: its string under "mark", an integer volume and an isOld flag.
 */
using Newtonsoft.Json;

namespace Get.Front.SoldaFen.ApiClients.LanroVelApiClient.DTOs
{
	public class Mark
	{
		[JsonProperty("mark")]
		public string Id { get; set; }
		
		[JsonProperty("volume")]
		public int Volume { get; set; }
		
		[JsonProperty("isOld")]
		public bool IsOld { get; set; }
	}
}
