/*
 * One beer line of a closed-order report: the dish, the keg's GTIN and CIS, and the poured volume.
 */
using Newtonsoft.Json;

namespace Get.Front.SoldaFen.Models.DTOs
{
    public class LanroVelClosedOrderBeerInfoItem
    {
        public LanroVelClosedOrderBeerInfoItem() { }

        /// <summary>
        /// Takes Dish from kegExtData, Gtin and Cis from keg, and Volume as given. Both objects
        /// must be non-null.
        /// </summary>
        public LanroVelClosedOrderBeerInfoItem(KegExternalDataObject kegExtData, Keg keg, decimal volume) {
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
