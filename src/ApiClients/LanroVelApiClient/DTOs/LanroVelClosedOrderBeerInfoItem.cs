/*
 * Describes one poured beer for JSON as its dish, gtin, cis and volume.
 */
using Get.Front.SoldaFen.Services.IikoServices.Models;
using Newtonsoft.Json;

namespace Get.Front.SoldaFen.ApiClients.LanroVelApiClient.DTOs
{
	public class LanroVelClosedOrderBeerInfoItem
	{
		public LanroVelClosedOrderBeerInfoItem()
		{
			
		}
		
		/// <summary>
		/// The dish comes from the keg's external data and the codes come from the keg itself.
		/// Volume is the caller's value, not the Dish's own Volume, and both objects must be
		/// non-null.
		/// </summary>
		public LanroVelClosedOrderBeerInfoItem(KegExternalDataObject kegExtData, Keg keg, decimal volume)
		{
			Dish = kegExtData.Dish;
			Gtin = keg.Gtin;
			Cis = keg.Cis;
			Volume = volume;
		}
		
		[JsonProperty("dish")]
		public Dish Dish { get; set; }
    
		[JsonProperty("gtin")]
		public string Gtin { get; set; }
    
		[JsonProperty("cis")]
		public string Cis { get; set; }
    
		[JsonProperty("volume")]
		public decimal Volume { get; set; }
	}
}
