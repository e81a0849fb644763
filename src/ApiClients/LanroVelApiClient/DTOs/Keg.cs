/*
 * Identifies a keg by its public id together with its gtin and cis strings, bound to camel-case
 * JSON keys.
 */
using System;
using Newtonsoft.Json;

namespace Get.Front.SoldaFen.ApiClients.LanroVelApiClient.DTOs
{
	public class Keg
	{
		public Keg() { }
		[JsonProperty("publicId")]
		public Guid PublicId { get; set; }
		
		[JsonProperty("gtin")]
		public string Gtin { get; set; }
		
		[JsonProperty("cis")]
		public string Cis { get; set; }
	}
}
