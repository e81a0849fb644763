/*
 * One marking code under JSON key "mark", with an integer volume and an old-mark flag.
 */
using Newtonsoft.Json;

namespace Get.Front.SoldaFen.Models.DTOs
{
    public class Mark
    {
        [JsonProperty("mark")]
        public string Id { get; set; }
        [JsonProperty("volume")]
        public int Volume { get; set; }
        [JsonProperty("isOld")]
        public bool IsOld { get; set; }
    }
}
