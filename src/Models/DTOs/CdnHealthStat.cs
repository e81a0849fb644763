/*
 * Adds to the base code and description an average answer time read from JSON "avgTimeMs".
 */
using Newtonsoft.Json;

namespace Get.Front.SoldaFen.Models.DTOs
{
    public class CdnHealthStat : BaseEntity
    {
        [JsonProperty("avgTimeMs")]
        public int AnswerTime { get; set; }
    }
}
