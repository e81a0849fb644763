/*
 * Counts empty bottles of one kind. The JSON key "alcoCode" fills Id.
 */
using Newtonsoft.Json;

namespace Get.Front.SoldaFen.Models.DTOs
{
    public class EmptyBottleItem
    {
        [JsonProperty("alcoCode")]
        public string Id { get; set; }
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("count")]
        public int Count { get; set; }
    }
}
