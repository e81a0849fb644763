/*
 * Keg entry for order external data, extending the shared item fields with dish, taps and volumes
 * for Newtonsoft.Json.
 */
using Newtonsoft.Json;
using Get.Front.SoldaFen.Models.DTOs;

namespace Get.Front.SoldaFen.Models
{
    public class KegExternalDataObject : ExternalProductData
    {
        public KegExternalDataObject() { }

        [JsonProperty("dish")]
        public Dish Dish { get; set; }

        [JsonProperty("taps")]
        public Taps Taps { get; set; }

        /// <summary>
        /// Конечный объём бочки
        /// </summary>
        [JsonProperty("ResultVolume")]
        public decimal Volume { get; set; }

        /// <summary>
        /// Has no JsonProperty attribute, so it serializes under its own property name.
        /// </summary>
        public decimal FirstVolume { get; set; }
    }
}
