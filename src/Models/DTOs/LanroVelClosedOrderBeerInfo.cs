/*
 * A closed order's beer report: an identity, a date kept as a string, and the list of beer items.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Get.Front.SoldaFen.Models.DTOs
{
    public class LanroVelClosedOrderBeerInfo
    {
        [JsonProperty("identity")]
        public string Identity { get; set; }
        [JsonProperty("date")]
        public string Date { get; set; }
        [JsonProperty("items")]
        public List<LanroVelClosedOrderBeerInfoItem> Items { get; set; }
    }
}
