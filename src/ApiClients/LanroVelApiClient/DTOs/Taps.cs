/*
 * Describes a tap by public id and name, with the keg on it. The keg's key is written as "Keg",
 * capitalized unlike the other keys.
 */
using System;
using Newtonsoft.Json;

namespace Get.Front.SoldaFen.ApiClients.LanroVelApiClient.DTOs
{
	public class Taps
	{
		public Taps() {}
		
		[JsonProperty("publicId")]
		public Guid PublicId { get; set; }
		
		[JsonProperty("name")]
		public string Name { get; set; }
		
		[JsonProperty("Keg")]
		public Keg Keg { get; set; }
	}
}
