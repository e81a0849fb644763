/*
 * Links a cis string to the nomenclature id read from "nomenclatureExternalId".
 */
using System;
using Newtonsoft.Json;

namespace Get.Front.SoldaFen.ApiClients.LanroVelApiClient.DTOs
{
	public class LanroVelGtinInfo
	{
		[JsonProperty("cis")]
		public string Cis { get; set; }
		
		[JsonProperty("nomenclatureExternalId")]
		public Guid NomenclatureId { get; set; }
	}
}
