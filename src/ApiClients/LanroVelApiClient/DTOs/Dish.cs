/*
 * Describes a dish by id, code, name and volume, as exchanged in JSON.
 */
using System;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace Get.Front.SoldaFen.ApiClients.LanroVelApiClient.DTOs
{
	public class Dish
	{
		[JsonProperty("volume")]
		public decimal? Volume { get; set; } = 0;

		public Dish() { }
		
		[JsonProperty("id")]
		public Guid Id { get; set; }
		
		[JsonProperty("code")]
		public string Code { get; set; }
		
		[JsonProperty("name")]
		public string Name { get; set; }

		/// <summary>
		/// An explicit "volume": null overrides the initializer, so this hook sets null back to 0.
		/// A missing volume and a null volume therefore both read as 0.
		/// </summary>
		[OnDeserialized]
		internal void OnDeserializedMethod(StreamingContext context)
		{
			Volume = Volume ?? 0;
		}
	}
}
