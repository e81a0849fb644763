/*
 * Pairs a host URL, read from JSON "host", with an average response time that JSON skips.
 */
using Newtonsoft.Json;

namespace Get.Front.SoldaFen.Models.DTOs
{
    public class Host
    {
        [JsonProperty("host")]
        public string Url { get; set; }
        [JsonIgnore]
        public int AvgTimeMs { get; set; }
    }
}
