/*
 * Describes a product by id, name, a gtin list and a single gtin that defaults to an empty string.
 * Token and IsGtinSavedToServer have no JsonProperty, so Newtonsoft maps them by their own names.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Get.Front.SoldaFen.ApiClients.LanroVelApiClient.DTOs
{
	public class MarkingProduct
	{
		[JsonProperty("id")]
		public Guid Id { get; set; }

		[JsonProperty("name")]
		public string Name { get; set; }

		[JsonProperty("gtin")]
		public string Gtin { get; set; } = "";
		
		[JsonProperty("gtins")]
		public List<string> Gtins { get; set; }
		
		public Guid Token { get; set; }

		public bool IsGtinSavedToServer { get; set; }
	}
}
