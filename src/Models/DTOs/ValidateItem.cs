/*
 * Request body for mark validation: a dish reference plus the scanned mark code, serialized by
 * Newtonsoft.Json.
 */
using Newtonsoft.Json;

namespace Get.Front.SoldaFen.Models.DTOs
{
    public class ValidateItem
    {
        public ValidateItem()
        {
        }
        
        [JsonProperty("dish")]
        public Dish Dish { get; set; }
        
        [JsonProperty("markInfo")]
        public string MarkInfo { get; set; }
    }
}
