/*
 * Pairs a dish with the list of taps that serve it, read from the JSON keys "dish" and "taps".
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Get.Front.SoldaFen.ApiClients.LanroVelApiClient.DTOs
{
	public class KegsBeer
	{
		public KegsBeer() { }
		[JsonProperty("dish")]
		public Dish Dish { get; set; }
		
		[JsonProperty("taps")]
		public List<Taps> Taps { get; set; }	
	}
}
