/*
 * Carries only a dish id, bound to the JSON key "id".
 */
using System;
using Newtonsoft.Json;

namespace Get.Front.SoldaFen.ApiClients.LanroVelApiClient.DTOs
{
	public class LanroVelDishInfo
	{
		[JsonProperty("id")]
		public Guid Id { get; set; }
	}
}
